using System.Drawing;

namespace LanriVik.ViewModels
{
    /// <summary>감지한 한 줄 텍스트.</summary>
    public class DetectedTextLine
    {
        /// <summary>이미지 픽셀 기준 바운딩 박스.</summary>
        public Rectangle BoundingBox { get; set; }

        /// <summary>
        /// Empty by default, so a line with no recognised text reads as "" rather than null.
        /// </summary>
        public string Text { get; set; } = "";

        /// <summary>폰트 크기(pt).</summary>
        public int FontSize { get; set; } = 24;
    }
}
