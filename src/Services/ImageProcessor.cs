/*
 * Loads and saves bitmaps and stamps multi-line text watermarks onto them. Loading decodes from a
 * read-only stream and returns an independent copy, and saving picks a PNG or JPEG encoder from
 * the file extension. A watermark call copies the input, takes the font size from the style or
 * from AutoFitFontSize, and measures the lines to get the block's width and height.
 * CalculatePosition then places that block on a 3x3 grid, and each line is drawn either plainly or
 * through DrawOutlinedText. No state is shared between calls.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace LanriVik.Services
{
    /// <summary>
    /// 图片处理服务 — 水印添加
    /// </summary>
    public static class ImageProcessor
    {
        /// <summary>
        /// 加载图片（不锁文件）
        /// </summary>
        public static Bitmap? LoadImage(string path)
        {
            // Any failure, such as a missing file or undecodable data, returns null instead of
            // throwing, so callers must null-check the result.
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var img = new Bitmap(stream);
                // The copy does not depend on the stream, which is disposed on return, so the
                // returned bitmap does not keep the source file open.
                return new Bitmap(img);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 保存图片到文件
        /// </summary>
        public static bool SaveImage(Bitmap bmp, string path, int quality = 90)
        {
            // Directory creation and encoding failures alike come back as false, with no exception
            // detail.
            try
            {
                // 确保目录存在
                var dir = Path.GetDirectoryName(path);
                // A bare file name has no directory part, so creation is skipped and the file goes
                // to the current directory.
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                // 根据扩展名选择编码器
                var ext = Path.GetExtension(path).ToLowerInvariant();
                // Only ".png", in any letter case, is saved as PNG; every other extension,
                // including ".bmp" or none at all, is written as JPEG.
                if (ext == ".png")
                {
                    bmp.Save(path, ImageFormat.Png);
                }
                else
                {
                    // JPEG 带质量参数
                    var jpegCodec = ImageCodecInfo.GetImageEncoders()
                        .FirstOrDefault(e => e.FormatID == ImageFormat.Jpeg.Guid);
                    if (jpegCodec != null)
                    {
                        using var encoderParams = new EncoderParameters(1);
                        // quality is passed to the encoder's Quality parameter without range
                        // checking.
                        encoderParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
                        bmp.Save(path, jpegCodec, encoderParams);
                    }
                    else
                    {
                        // With no JPEG encoder found, the fallback save ignores quality.
                        bmp.Save(path, ImageFormat.Jpeg);
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        // ==================== 水印添加 ====================

        /// <summary>
        /// 在图片上添加文字水印
        /// </summary>
        /// <param name="bmp">原图</param>
        /// <param name="lines">水印文字行（支持多行）</param>
        /// <param name="style">水印样式</param>
        /// <param name="position">位置 1-9（九宫格，默认右下=9）</param>
        /// <param name="margin">边距像素</param>
        /// <returns>处理后的新图片</returns>
        public static Bitmap AddTextWatermark(Bitmap bmp, string[] lines, WatermarkStyle style,
            int position = 9, int margin = 20)
        {
            // The caller's bitmap is never drawn on; a new copy is returned even when there are no
            // lines, so the caller owns and disposes the result in every case.
            var result = new Bitmap(bmp);

            if (lines == null || lines.Length == 0)
                return result;

            using var g = Graphics.FromImage(result);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

            // 自动计算字体大小
            int maxLen = lines.Max(l => l.Length);
            // maxLen, the character count of the longest line, matters only when FontSize is 0 or
            // less. Example: a 1920x1080 image whose longest line has 40 chars gives 1080 × 0.05 =
            // 54, then × 0.9 = 48.6 px. A null entry in lines throws when Max reads its Length.
            float fontSize = style.FontSize > 0
                ? style.FontSize
                : AutoFitFontSize(result.Width, result.Height, maxLen);

            // Pixel units make fontSize a pixel height, matching AutoFitFontSize, which works from
            // image pixels.
            using var font = new Font(style.FontFamily, fontSize, style.FontStyle, GraphicsUnit.Pixel);
            // Opacity 0.5 gives alpha 127; an Opacity outside 0-1 yields an alpha outside 0-255,
            // which FromArgb rejects by throwing.
            using var brush = new SolidBrush(Color.FromArgb((int)(style.Opacity * 255), style.TextColor));

            // The block height below is this pitch times the line count, so LineSpacing is also
            // counted once below the last line.
            float lineHeight = font.GetHeight(g) + style.LineSpacing;
            float totalTextHeight = 0;
            float maxLineWidth = 0;

            // 计算文本总尺寸
            foreach (var line in lines)
            {
                // Only the widest line sets the block width; every line is drawn from the same x,
                // so lines stay left-aligned inside the block even for centre or right positions.
                var size = g.MeasureString(line, font);
                if (size.Width > maxLineWidth)
                    maxLineWidth = size.Width;
            }
            totalTextHeight = lineHeight * lines.Length;

            // 计算起始坐标
            var (x, y) = CalculatePosition(
                result.Width, result.Height,
                maxLineWidth, totalTextHeight,
                position, margin);

            // 描边
            if (style.OutlineWidth > 0)
            {
                // The outline alpha is half the fill's: Opacity 0.5 gives 64 for the outline
                // against 127 for the fill.
                using var outlineBrush = new SolidBrush(
                    Color.FromArgb((int)(style.Opacity * 128), style.OutlineColor));

                for (int i = 0; i < lines.Length; i++)
                {
                    float lineY = y + (i * lineHeight);
                    DrawOutlinedText(g, lines[i], font, outlineBrush, brush, x, lineY, style.OutlineWidth);
                }
            }
            else
            {
                for (int i = 0; i < lines.Length; i++)
                {
                    float lineY = y + (i * lineHeight);
                    g.DrawString(lines[i], font, brush, x, lineY);
                }
            }

            return result;
        }

        /// <summary>
        /// 自动计算字体大小
        /// 基准：短边 × 0.05
        /// 文本长度 > 30: ×0.9
        /// 文本长度 > 50: ×0.8
        /// 最小 20px，最大 400px
        /// </summary>
        public static float AutoFitFontSize(int imageWidth, int imageHeight, int textLength)
        {
            // Example: 800x600 with textLength 60 gives 600 × 0.05 = 30, then 30 × 0.9 × 0.8 =
            // 21.6, since both reductions apply above 50.
            float baseSize = Math.Min(imageWidth, imageHeight) * 0.05f;

            if (textLength > 30) baseSize *= 0.9f;
            if (textLength > 50) baseSize *= 0.8f;

            // A 200x200 image gives 10, raised to the 20 px floor; sizes above 400 are capped.
            return Math.Max(20f, Math.Min(baseSize, 400f));
        }

        // ==================== 内部方法 ====================

        /// <summary>
        /// 绘制带描边的文字
        /// </summary>
        private static void DrawOutlinedText(Graphics g, string text, Font font,
            Brush outline, Brush fill, float x, float y, int width)
        {
            // The text becomes a path so it can be stroked; the stroke is drawn first and the fill
            // over it, so only the outer half of the pen width shows around each glyph.
            using var path = new GraphicsPath();
            path.AddString(text, font.FontFamily, (int)font.Style, font.Size,
                new PointF(x, y), StringFormat.GenericDefault);

            // Round joins keep the stroke from spiking at sharp glyph corners.
            using var pen = new Pen(outline, width) { LineJoin = LineJoin.Round };
            g.DrawPath(pen, path);
            g.FillPath(fill, path);
        }

        /// <summary>
        /// 计算九宫格位置起始坐标
        /// </summary>
        private static (float x, float y) CalculatePosition(
            float w, float h, float tw, float th, int pos, int margin)
        {
            // Positions number the grid row by row (1-3 top, 4-6 middle, 7-9 bottom), and any
            // other value falls back to bottom-right like 9. Example: w = 1000, tw = 200, margin
            // 20, pos 9 gives x = 780. A block wider than the image gets a negative x.
            float x = pos switch
            {
                1 or 4 or 7 => margin,
                2 or 5 or 8 => (w - tw) / 2,
                3 or 6 or 9 => w - tw - margin,
                _ => w - tw - margin
            };

            float y = pos switch
            {
                1 or 2 or 3 => margin,
                4 or 5 or 6 => (h - th) / 2,
                7 or 8 or 9 => h - th - margin,
                _ => h - th - margin
            };

            return (x, y);
        }
    }

    /// <summary>
    /// 水印样式配置
    /// </summary>
    public class WatermarkStyle
    {
        /// <summary>字体大小（0=自动）</summary>
        public float FontSize { get; set; } = 0;
        /// <summary>字体家族</summary>
        public string FontFamily { get; set; } = "Microsoft YaHei";
        /// <summary>字体样式（加粗、倾斜等）</summary>
        public FontStyle FontStyle { get; set; } = FontStyle.Regular;
        /// <summary>文字颜色</summary>
        public Color TextColor { get; set; } = Color.Black;
        /// <summary>透明度 0-1</summary>
        public float Opacity { get; set; } = 0.5f;
        /// <summary>描边宽度（0=无描边）</summary>
        public int OutlineWidth { get; set; } = 2;
        /// <summary>描边颜色</summary>
        public Color OutlineColor { get; set; } = Color.White;
        /// <summary>行间距</summary>
        public float LineSpacing { get; set; } = 4;
    }
}
