/*
 * Turns spreadsheet rows of named coordinates into KML map files, and matches query points to
 * their nearest source points. Rows arrive as string dictionaries keyed by header, usually from
 * ReadExcel. FindColumn picks the longitude, latitude and other columns by keyword, and
 * ParseCoordinate turns each cell into signed decimal degrees; rows it cannot read are skipped.
 * GenerateKml writes the parsed rows as styled placemarks, optionally grouped into folders and
 * joined by a path. FindNearest ranks up to three sources per query by great-circle distance, and
 * its result feeds ExportNearestResult and GenerateNearestKml. The only instance state is the log
 * callback that the instance methods report through.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ClosedXML.Excel;

namespace LanriVik.ViewModels;

/// <summary>
/// KML / 坐标匹配工具的业务逻辑层
/// </summary>
public class KmlViewModel
{
    /// <summary>
    /// Receives progress and error messages from the instance methods. If it is left null, logging
    /// does nothing.
    /// </summary>
    public Action<string>? LogCallback { get; set; }

    private void Log(string msg) => LogCallback?.Invoke(msg);

    // ══════════════════════════════════════════════════════════════
    //  坐标解析 / 格式化 / 距离计算
    // ══════════════════════════════════════════════════════════════

    /// <summary>
    /// 解析多种坐标格式
    /// 支持: DD.ddddd / °′″ N/S/E/W / DMS空格分隔 / 度分空格分隔
    /// </summary>
    public static double? ParseCoordinate(string input)
    {
        // Blank or null input yields null, the same value as unreadable text, so callers drop such
        // rows.
        if (string.IsNullOrWhiteSpace(input)) return null;
        // Trimming here lets the anchored patterns below match cell text that has stray spaces
        // around it.
        input = input.Trim();

        // 纯数字
        if (double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
            return Math.Abs(v) <= 180 ? v : null;

        // A hemisphere letter before a degree-sign form moves behind it, so "N29°0.987'" is read by
        // the degree patterns below as "29°0.987'N" rather than as 29 by the prefix pattern.
        input = Regex.Replace(input, @"^([NSEW])\s*(\d+\s*°.*)$", "$2$1", RegexOptions.IgnoreCase);

        // N/S/E/W + 数值
        var m = Regex.Match(input, @"^([NSEW])\s*([0-9.]+)", RegexOptions.IgnoreCase);
        // A leading hemisphere letter followed by a number, e.g. "S33.5" gives -33.5. Only the
        // digits and dots directly after the letter are read, and this path applies no range
        // check.
        if (m.Success && double.TryParse(m.Groups[2].Value, NumberStyles.Float,
            CultureInfo.InvariantCulture, out double lv))
        {
            char d = char.ToUpper(m.Groups[1].Value[0]);
            // S and W take negative values; N and E keep the parsed value.
            return (d == 'S' || d == 'W') ? -lv : lv;
        }

        // 数值 + N/S/E/W
        var m2 = Regex.Match(input, @"^([0-9.]+)\s*°?\s*([NSEW])$", RegexOptions.IgnoreCase);
        // A trailing letter with an optional degree sign: "33.5°S" and "33.5 S" both give -33.5.
        // The end anchor makes this pattern fail if anything follows the letter.
        if (m2.Success && double.TryParse(m2.Groups[1].Value, NumberStyles.Float,
            CultureInfo.InvariantCulture, out double lv2))
        {
            char d = char.ToUpper(m2.Groups[2].Value[0]);
            return (d == 'S' || d == 'W') ? -lv2 : lv2;
        }

        // °′″ 格式: 112°37'48.69"E
        var m3 = Regex.Match(input, @"(-?\d+)\s*°\s*(\d+)\s*['′]\s*([\d.]+)\s*[""″]?\s*([NSEW]?)",
            RegexOptions.IgnoreCase);
        // Degrees, minutes and seconds with degree and minute marks. This must run before the
        // degree-and-minute pattern below, which would also match "112°37'48.69"E" but stop after
        // the minutes and drop the seconds. Example: 112 + 37/60 + 48.69/3600 = 112.630192.
        if (m3.Success
            && int.TryParse(m3.Groups[1].Value, out int deg)
            && int.TryParse(m3.Groups[2].Value, out int min)
            && double.TryParse(m3.Groups[3].Value, NumberStyles.Float,
                CultureInfo.InvariantCulture, out double sec))
        {
            // Magnitudes are added before the sign is applied, so "-29°30'0"" gives -29.5, not -29
            // + 0.5 = -28.5.
            double result = Math.Abs(deg) + min / 60.0 + sec / 3600.0;
            if (deg < 0) result = -result;
            // The hemisphere letter is optional. Without it, the sign comes only from a minus on
            // the degrees.
            char dir = m3.Groups[4].Value.Length > 0
                ? char.ToUpper(m3.Groups[4].Value[0]) : '\0';
            if (dir == 'S' || dir == 'W') result = -result;
            return result;
        }

        // 空格分隔 DMS: 112 37 48.69E
        var m4 = Regex.Match(input.Trim(),
            @"^(-?\d+)\s+(\d+)\s+([\d.]+)\s*([NSEW]?)$");
        // Space-separated degrees, minutes and seconds such as "112 37 48.69E", which lack the
        // marks the previous pattern needs. The whole string must match.
        if (m4.Success
            && int.TryParse(m4.Groups[1].Value, out int dg)
            && int.TryParse(m4.Groups[2].Value, out int mn)
            && double.TryParse(m4.Groups[3].Value, NumberStyles.Float,
                CultureInfo.InvariantCulture, out double sc))
        {
            // Same magnitude-then-sign rule as the marked form: "-112 30 0" gives -112.5.
            double r = Math.Abs(dg) + mn / 60.0 + sc / 3600.0;
            if (dg < 0) r = -r;
            char d = m4.Groups[4].Value.Length > 0
                ? char.ToUpper(m4.Groups[4].Value[0]) : '\0';
            if (d == 'S' || d == 'W') r = -r;
            return r;
        }

        // 度 + 分（无秒）
        var m5 = Regex.Match(input,
            @"(-?\d+)\s*°\s*([\d.]+)\s*['′]?\s*([NSEW]?)", RegexOptions.IgnoreCase);
        // Degrees with decimal minutes and no seconds, e.g. "29°0.987'N" gives 29 + 0.987/60 =
        // 29.01645. The minute mark is optional, so "29°30" gives 29.5.
        if (m5.Success
            && int.TryParse(m5.Groups[1].Value, out int d2)
            && double.TryParse(m5.Groups[2].Value, NumberStyles.Float,
                CultureInfo.InvariantCulture, out double m2v))
        {
            double r = Math.Abs(d2) + m2v / 60.0;
            if (d2 < 0) r = -r;
            char dir = m5.Groups[3].Value.Length > 0
                ? char.ToUpper(m5.Groups[3].Value[0]) : '\0';
            if (dir == 'S' || dir == 'W') r = -r;
            return r;
        }

        // Text that none of the patterns accept returns null, and callers drop that row.
        return null;
    }

    /// <summary>十进制转 DMS 格式: 112°37'48.69"E</summary>
    public static string FormatDms(double dd, bool isLat)
    {
        // The hemisphere letter is chosen from the sign before the sign is removed. Zero counts as
        // N or E.
        char dir = isLat ? (dd >= 0 ? 'N' : 'S') : (dd >= 0 ? 'E' : 'W');
        dd = Math.Abs(dd);
        // Truncation splits the value into whole degrees and a fraction that becomes minutes, then
        // seconds. For 112.630192 this gives 112 degrees and 37.8115 minutes, then 37 minutes and
        // 48.69 seconds, printed as 112°37'48.69"E.
        int d = (int)dd;
        double mf = (dd - d) * 60;
        int m = (int)mf;
        double s = (mf - m) * 60;
        // Minutes are padded to two digits and seconds shown with two decimals, so 5 minutes
        // prints as 05.
        return $"{d}°{m:D2}'{s:F2}\"{dir}";
    }

    /// <summary>Haversine 公式计算两点间距离（米）</summary>
    public static double HaversineDistance(
        double lat1, double lon1, double lat2, double lon2)
    {
        // Mean earth radius in metres, which makes the result metres.
        const double R = 6_371_000; // 地球半径（米）
        double dLat = DegreesToRadians(lat2 - lat1);
        double dLon = DegreesToRadians(lon2 - lon1);
        // a is the squared half-chord between the points, and c is the central angle in radians.
        // Example: two points one degree of latitude apart on the same meridian give c = π/180, a
        // distance of about 111,195 m.
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                 + Math.Cos(DegreesToRadians(lat1))
                 * Math.Cos(DegreesToRadians(lat2))
                 * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        return R * c;
    }

    private static double DegreesToRadians(double deg) => deg * Math.PI / 180.0;

    /// <summary>格式化距离显示</summary>
    public static string FormatDistance(double meters, DistanceUnit unit)
        => unit == DistanceUnit.Kilometers ? $"{meters / 1000:F2} km" : $"{meters:F0} m";

    // ══════════════════════════════════════════════════════════════
    //  KML 地标生成
    // ══════════════════════════════════════════════════════════════

    /// <summary>将表格数据生成 KML 地标文件</summary>
    public KmlGenerateResult GenerateKml(
        List<Dictionary<string, string>> data,
        KmlGenerateOptions options,
        CancellationToken ct = default)
    {
        // 图标类型映射
        string GetIconUrl(string iconType) => iconType switch
        {
            "shape_marker"  => "http://maps.google.com/mapfiles/kml/pushpin/ylw-pushpin.png",
            "shape_pushpin" => "http://maps.google.com/mapfiles/kml/paddle/5.png",
            "shape_circle"  => "http://maps.google.com/mapfiles/kml/shapes/placemark_circle.png",
            "shape_star"    => "http://maps.google.com/mapfiles/kml/shapes/star.png",
            "shape_square"  => "http://maps.google.com/mapfiles/kml/shapes/placemark_square.png",
            "shape_triangle"=> "http://maps.google.com/mapfiles/kml/shapes/triangle.png",
            _ => "http://maps.google.com/mapfiles/kml/pushpin/ylw-pushpin.png",
        };

        // BGR → KML ABGR 颜色
        string GetColor(string colorTag) => colorTag switch
        {
            "red"    => "FF0000FF",
            "blu"    => "FFFF0000",
            "grn"    => "FF00FF00",
            "ylw"    => "FF00FFFF",
            "purple" => "FFFF00FF",
            "orange" => "FF0080FF",
            "pink"   => "FFFF80FF",
            "ltblu"  => "FFFFFF00",
            _ => "FF0000FF",
        };

        // Any exception other than cancellation, file write errors included, is logged and
        // returned as a failed result instead of propagating.
        try
        {
            // An empty table fails early, because the header list is taken from the first row.
            if (data.Count == 0)
                return new KmlGenerateResult { Success = false, ErrorMessage = "没有数据" };

            // Headers come from the first row's keys. Rows built by ReadExcel all share the same
            // keys.
            var headers = data[0].Keys.ToList();

            // 自动识别列
            string? nameCol  = FindColumn(headers, "name", "名称", "名字", "地址", "地址名称");
            // Candidates are tried in order and also match as substrings, so a header such as
            // "经度(E)" is found by "经度". The one-letter candidates x and y match any header that
            // contains those letters.
            string? lonCol   = FindColumn(headers, "longitude", "经度", "lng", "lon", "x");
            string? latCol   = FindColumn(headers, "latitude", "纬度", "lat", "y");
            string? altCol   = FindColumn(headers, "altitude", "海拔", "alt", "z", "高程");
            string? photoCol = FindColumn(headers, "photo", "照片", "图片", "image", "url");
            string? timeCol  = FindColumn(headers, "time", "时间", "日期", "date", "datetime");
            // Grouping is used only when the options name a column, and that name is resolved
            // through the same loose match.
            string? groupCol = options.GroupByColumn != null
                ? FindColumn(headers, options.GroupByColumn) : null;

            // Longitude and latitude are the only required columns. Name, altitude, photo, time
            // and group are optional.
            if (lonCol == null || latCol == null)
                return new KmlGenerateResult
                    { Success = false, ErrorMessage = "找不到经度/纬度列，请检查列名" };

            var placemarks = new List<KmlPlacemark>();
            var groups = new Dictionary<string, List<KmlPlacemark>>();

            foreach (var row in data)
            {
                // Cancellation is checked once per row, so a large table stops between rows. The
                // exception becomes a cancelled result further down.
                ct.ThrowIfCancellationRequested();

                double? lat = ParseCoordinate(row.GetValueOrDefault(latCol, ""));
                double? lon = ParseCoordinate(row.GetValueOrDefault(lonCol, ""));
                // Rows whose latitude or longitude does not parse are dropped without a message
                // and do not count toward the placemark total.
                if (lat == null || lon == null) continue;

                // Without a name column, the number comes from the placemarks already kept, so
                // skipped rows leave no gaps: the third valid row is 点3.
                string name = nameCol != null
                    ? row.GetValueOrDefault(nameCol, "")
                    : $"点{placemarks.Count + 1}";

                // Altitude is a plain number in metres, not a coordinate, so 1520 stays 1520.
                double? alt = altCol != null && double.TryParse(row.GetValueOrDefault(altCol, "").Trim(),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out double altValue) ? altValue : null;
                string photoUrl = photoCol != null
                    ? row.GetValueOrDefault(photoCol, "") : "";
                string time = timeCol != null
                    ? row.GetValueOrDefault(timeCol, "") : "";
                // An empty group value keeps the placemark out of every folder.
                string group = groupCol != null
                    ? row.GetValueOrDefault(groupCol, "") : "";

                // The description lists every non-empty column, including the name, but not the
                // photo column.
                string desc = BuildDescription(row, headers, nameCol, photoCol);

                var pm = new KmlPlacemark
                {
                    Name = name,
                    Description = desc,
                    Latitude = lat.Value,
                    Longitude = lon.Value,
                    Altitude = alt,
                    Photo = photoUrl,
                    Time = time,
                    Group = group,
                };

                placemarks.Add(pm);
                // Each distinct non-empty group value gets its own list. A placemark is then in
                // both the full list and its group list.
                if (!string.IsNullOrEmpty(group))
                {
                    if (!groups.ContainsKey(group)) groups[group] = new();
                    groups[group].Add(pm);
                }
            }

            // 生成 KML
            var kml = new StringBuilder();
            kml.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            kml.AppendLine("<kml xmlns=\"http://www.opengis.net/kml/2.2\">");
            kml.AppendLine("<Document>");
            // The layer name is escaped because it is user text placed inside an element.
            kml.AppendLine($"  <name>{EscapeXml(options.LayerName)}</name>");

            // Folder colours cycle through these eight tags by group index.
            var iconColors = new[]
                { "red", "blu", "grn", "ylw", "purple", "orange", "pink", "ltblu" };
            // Every group style uses the same icon, so groups differ only by colour.
            string iconUrl = GetIconUrl(options.IconName ?? "shape_marker");

            if (groups.Count > 0)
            {
                // One style is written per group, numbered icon_0, icon_1 and so on. The folder
                // loop below must visit the groups in the same order and count, so that each
                // folder's placemarks point at the style with its index.
                for (int gi = 0; gi < groups.Count; gi++)
                {
                    // Example: gi = 9 gives 9 % 8 = 1, the blue tag. The ninth group (gi = 8)
                    // reuses red.
                    string colorTag = iconColors[gi % iconColors.Length];
                    kml.AppendLine($"  <Style id=\"icon_{gi}\">");
                    kml.AppendLine($"    <IconStyle>" +
                        $"<color>{GetColor(colorTag)}</color>" +
                        $"<Icon><href>{iconUrl}</href></Icon>" +
                        $"</IconStyle>");
                    kml.AppendLine("  </Style>");
                }
            }
            else
            {
                // Ungrouped output gets a single uncoloured style that all placemarks reference.
                string defaultIcon = options.IconName ?? "shape_marker";
                kml.AppendLine($"  <Style id=\"defaultIcon\">");
                kml.AppendLine($"    <IconStyle><Icon>" +
                    $"<href>{GetIconUrl(defaultIcon)}</href></Icon></IconStyle>");
                kml.AppendLine("  </Style>");
            }

            // When any group exists, only placemarks inside a group are written as points. Rows
            // with an empty group value still appear in the path below.
            if (groups.Count > 0)
            {
                int gi = 0;
                // gi is advanced by hand in step with the dictionary enumeration, so it matches
                // the style ids written above.
                foreach (var (gName, gPms) in groups)
                {
                    kml.AppendLine($"  <Folder><name>{EscapeXml(gName)}</name>");
                    foreach (var pm in gPms)
                        WritePlacemark(kml, pm, $"icon_{gi}", options);
                    kml.AppendLine("  </Folder>");
                    gi++;
                }
            }
            else
            {
                foreach (var pm in placemarks)
                    WritePlacemark(kml, pm, "defaultIcon", options);
            }

            // A line needs at least two points. It joins every parsed row in table order, grouped
            // or not, with 0 for a missing altitude.
            if (options.ShowPath && placemarks.Count >= 2)
            {
                kml.AppendLine("  <Folder><name>轨迹路径</name>");
                kml.AppendLine("    <Placemark>");
                kml.AppendLine($"      <name>{EscapeXml(options.LayerName)}轨迹</name>");
                // KML colours are aabbggrr, the same order as the GetColor table, so ff0000ff is
                // opaque red, just as the "red" tag maps to FF0000FF.
                kml.AppendLine("      <Style><LineStyle>" +
                    "<color>ff0000ff</color><width>3</width></LineStyle></Style>");
                kml.AppendLine("      <LineString><coordinates>");
                // Invariant culture keeps the decimal separator a dot. Each KML coordinate is
                // longitude, latitude, altitude, separated by commas.
                foreach (var pm in placemarks)
                    kml.AppendLine($"        " +
                        $"{pm.Longitude.ToString(CultureInfo.InvariantCulture)}," +
                        $"{pm.Latitude.ToString(CultureInfo.InvariantCulture)}," +
                        $"{pm.Altitude.GetValueOrDefault().ToString(CultureInfo.InvariantCulture)}");
                kml.AppendLine("      </coordinates></LineString>");
                kml.AppendLine("    </Placemark>");
                kml.AppendLine("  </Folder>");
            }

            kml.AppendLine("</Document>");
            kml.AppendLine("</kml>");

            // The file name is the one chosen in the save dialog, or else the layer name with
            // invalid characters replaced. An existing file of that name is overwritten.
            string outputPath = Path.Combine(options.OutputDir,
                options.OutputFileName ?? SanitizeFileName(options.LayerName) + ".kml");
            // Encoding.UTF8 matches the encoding declared in the XML header written first.
            File.WriteAllText(outputPath, kml.ToString(), Encoding.UTF8);

            Log($"KML 已生成: {outputPath} ({placemarks.Count} 个地标)");
            // The parsed placemarks are returned too, so callers can show them without reading the
            // file back.
            return new KmlGenerateResult
            {
                Success = true,
                OutputPath = outputPath,
                PlacemarkCount = placemarks.Count,
                Placemarks = placemarks,
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns a failed result without logging. This catch must stay ahead of
            // the general one.
            return new KmlGenerateResult { Success = false, ErrorMessage = "已取消" };
        }
        catch (Exception ex)
        {
            Log($"生成失败: {ex.Message}");
            return new KmlGenerateResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    // ══════════════════════════════════════════════════════════════
    //  最近点匹配
    // ══════════════════════════════════════════════════════════════

    /// <summary>
    /// 对每个查询点找前3个最近数据源
    /// </summary>
    public NearestResult FindNearest(
        List<Dictionary<string, string>> queryData,
        List<Dictionary<string, string>> sourceData,
        DistanceUnit unit,
        CancellationToken ct = default)
    {
        // Exceptions come back as a failed result carrying the exception's message. This includes
        // the one raised when an empty query or source list has its first row read.
        try
        {
            // 解析查询点
            var queryHeaders = queryData[0].Keys.ToList();
            // Query and source tables are resolved separately, so they may use different header
            // names. The name candidates here are fewer than in GenerateKml.
            string? qNameCol = FindColumn(queryHeaders, "name", "名称", "名字", "地址");
            string? qLonCol  = FindColumn(queryHeaders, "longitude", "经度", "lng", "lon", "x");
            string? qLatCol  = FindColumn(queryHeaders, "latitude", "纬度", "lat", "y");

            if (qLonCol == null || qLatCol == null)
                return new NearestResult
                    { Success = false, ErrorMessage = "查询表缺少经度/纬度列" };

            var queryPoints = new List<GeoPoint>();
            foreach (var row in queryData)
            {
                double? lat = ParseCoordinate(row.GetValueOrDefault(qLatCol, ""));
                double? lon = ParseCoordinate(row.GetValueOrDefault(qLonCol, ""));
                // Unparseable rows are left out. Fallback names are numbered by the points kept,
                // e.g. 查询1, 查询2.
                if (lat != null && lon != null)
                    queryPoints.Add(new GeoPoint
                    {
                        Name = qNameCol != null
                            ? row.GetValueOrDefault(qNameCol, "") : $"查询{queryPoints.Count + 1}",
                        Latitude = lat.Value,
                        Longitude = lon.Value,
                    });
            }

            // 解析数据源
            var sourceHeaders = sourceData[0].Keys.ToList();
            string? sNameCol = FindColumn(sourceHeaders, "name", "名称", "名字", "地址");
            string? sLonCol  = FindColumn(sourceHeaders, "longitude", "经度", "lng", "lon", "x");
            string? sLatCol  = FindColumn(sourceHeaders, "latitude", "纬度", "lat", "y");

            if (sLonCol == null || sLatCol == null)
                return new NearestResult
                    { Success = false, ErrorMessage = "数据源表缺少经度/纬度列" };

            var sourcePoints = new List<GeoPoint>();
            foreach (var row in sourceData)
            {
                double? lat = ParseCoordinate(row.GetValueOrDefault(sLatCol, ""));
                double? lon = ParseCoordinate(row.GetValueOrDefault(sLonCol, ""));
                // Same rule for sources: fallback names run 源1, 源2 over kept rows only.
                if (lat != null && lon != null)
                    sourcePoints.Add(new GeoPoint
                    {
                        Name = sNameCol != null
                            ? row.GetValueOrDefault(sNameCol, "")
                            : $"源{sourcePoints.Count + 1}",
                        Latitude = lat.Value,
                        Longitude = lon.Value,
                    });
            }

            Log($"查询点: {queryPoints.Count} 个, 数据源: {sourcePoints.Count} 个");

            // 计算
            var matches = new List<NearestMatch>();
            foreach (var qp in queryPoints)
            {
                // Cancellation is checked once per query point, between distance scans.
                ct.ThrowIfCancellationRequested();

                // Every source is measured against every query, so the work grows with their
                // product. OrderBy is stable, so equal distances keep the source table's order.
                // Fewer than three sources gives a shorter list, and no sources gives an empty
                // one.
                var nearest = sourcePoints
                    .Select(sp => new
                    {
                        Point = sp,
                        Distance = HaversineDistance(
                            qp.Latitude, qp.Longitude, sp.Latitude, sp.Longitude),
                    })
                    .OrderBy(x => x.Distance)
                    .Take(3)
                    .ToList();

                var match = new NearestMatch
                {
                    QueryPoint = qp,
                    NearestPoints = new(),
                };

                // Ranks run from 1 to 3 in increasing distance. In the KML export they choose the
                // line style and the popup colour.
                int rank = 1;
                foreach (var n in nearest)
                {
                    // Both the raw metres and the formatted text are kept. The text uses the unit
                    // chosen now, and the exports print it as it is.
                    match.NearestPoints.Add(new NearestPoint
                    {
                        Rank = rank++,
                        Point = n.Point,
                        DistanceMeters = n.Distance,
                        DistanceFormatted = FormatDistance(n.Distance, unit),
                    });
                }

                matches.Add(match);
            }

            Log($"计算完成: {matches.Count} 个查询点");
            // The unit is stored with the result even though each distance string is already
            // formatted.
            return new NearestResult
            {
                Success = true,
                Matches = matches,
                Unit = unit,
            };
        }
        catch (OperationCanceledException)
        {
            return new NearestResult { Success = false, ErrorMessage = "已取消" };
        }
        catch (Exception ex)
        {
            Log($"计算失败: {ex.Message}");
            return new NearestResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>将匹配结果导出为 Excel</summary>
    public bool ExportNearestResult(
        NearestResult result,
        string outputPath,
        DistanceUnit unit)
    {
        // Failures, such as an output file that cannot be written, are logged and reported as
        // false.
        try
        {
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add("匹配结果");

            // Three query columns plus four per rank give fifteen columns.
            var headers = new List<string>
            {
                "查询名称", "查询经度", "查询纬度",
            };
            for (int i = 1; i <= 3; i++)
            {
                headers.Add($"第{i}近名称");
                headers.Add($"第{i}近经度");
                headers.Add($"第{i}近纬度");
                headers.Add($"第{i}近距离");
            }

            for (int c = 0; c < headers.Count; c++)
                ws.Cell(1, c + 1).Value = headers[c];
            ws.Range(1, 1, 1, headers.Count).Style.Font.Bold = true;

            int row = 2;
            foreach (var m in result.Matches)
            {
                ws.Cell(row, 1).Value = m.QueryPoint.Name;
                // Coordinates are written as five-decimal text, so these cells hold strings rather
                // than numbers.
                ws.Cell(row, 2).Value = m.QueryPoint.Longitude.ToString("F5",
                    CultureInfo.InvariantCulture);
                ws.Cell(row, 3).Value = m.QueryPoint.Latitude.ToString("F5",
                    CultureInfo.InvariantCulture);

                int colIdx = 4;
                for (int i = 0; i < 3; i++)
                {
                    // A missing rank leaves its four cells blank.
                    if (i < m.NearestPoints.Count)
                    {
                        var np = m.NearestPoints[i];
                        ws.Cell(row, colIdx).Value = np.Point.Name;
                        ws.Cell(row, colIdx + 1).Value = np.Point.Longitude.ToString("F5",
                            CultureInfo.InvariantCulture);
                        ws.Cell(row, colIdx + 2).Value = np.Point.Latitude.ToString("F5",
                            CultureInfo.InvariantCulture);
                        ws.Cell(row, colIdx + 3).Value = np.DistanceFormatted;
                    }
                    // The column index advances even for a missing rank, which keeps each rank in
                    // a fixed block: rank 2 always fills columns 8 to 11.
                    colIdx += 4;
                }
                row++;
            }

            ws.Columns().AdjustToContents();
            wb.SaveAs(outputPath);
            Log($"结果已导出: {outputPath}");
            return true;
        }
        catch (Exception ex)
        {
            Log($"导出失败: {ex.Message}");
            return false;
        }
    }

    /// <summary>生成连线 KML（最近点匹配结果）</summary>
    public string GenerateNearestKml(
        NearestResult result,
        string outputPath,
        DistanceUnit unit)
    {
        // Unlike the other exports, this method has no try block, so a write failure propagates to
        // the caller.
        var kml = new StringBuilder();
        kml.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        kml.AppendLine("<kml xmlns=\"http://www.opengis.net/kml/2.2\">");
        kml.AppendLine("<Document>");
        kml.AppendLine("  <name>盘搜搜-距离分析</name>");

        string iconQuery = "http://maps.google.com/mapfiles/kml/shapes/red-circle.png";
        string iconSource = "http://maps.google.com/mapfiles/kml/shapes/blu-circle.png";

        // Query points use the red-tinted style and sources the blue one. line1 to line3 are
        // picked by rank further down.
        kml.AppendLine("  <Style id=\"queryIcon\"><IconStyle>" +
            $"<color>FF0000FF</color><Icon><href>{iconQuery}</href></Icon></IconStyle></Style>");
        kml.AppendLine("  <Style id=\"sourceIcon\"><IconStyle>" +
            $"<color>FFFF0000</color><Icon><href>{iconSource}</href></Icon></IconStyle></Style>");
        // Rank colours in aabbggrr order: line1 is opaque green, line2 orange and line3 red, with
        // the nearest line drawn widest.
        kml.AppendLine("  <Style id=\"line1\"><LineStyle><color>ff00ff00</color><width>3</width></LineStyle></Style>");
        kml.AppendLine("  <Style id=\"line2\"><LineStyle><color>ff00aaff</color><width>2</width></LineStyle></Style>");
        kml.AppendLine("  <Style id=\"line3\"><LineStyle><color>ff0000ff</color><width>2</width></LineStyle></Style>");

        // 查询点
        kml.AppendLine("  <Folder><name>查询点</name>");
        foreach (var m in result.Matches)
        {
            kml.AppendLine($"    <Placemark>");
            kml.AppendLine($"      <name>{EscapeXml(m.QueryPoint.Name)}</name>");
            kml.AppendLine($"      <styleUrl>#queryIcon</styleUrl>");

            string desc = BuildNearestDescription(m, unit);
            // The popup is HTML placed in CDATA, so its tags are not read as KML.
            kml.AppendLine($"      <description><![CDATA[{desc}]]></description>");
            kml.AppendLine($"      <Point><coordinates>" +
                $"{m.QueryPoint.Longitude.ToString(CultureInfo.InvariantCulture)}," +
                $"{m.QueryPoint.Latitude.ToString(CultureInfo.InvariantCulture)}," +
                $"0</coordinates></Point>");
            kml.AppendLine("    </Placemark>");
        }
        kml.AppendLine("  </Folder>");

        // 数据源
        kml.AppendLine("  <Folder><name>数据源</name>");
        // A source point matched by several queries is written once, keyed by its coordinates. For
        // two sources at the same coordinates with different names, only the first one seen is
        // written.
        var seenLocations = new HashSet<string>();
        foreach (var m in result.Matches)
        {
            foreach (var np in m.NearestPoints)
            {
                string key = $"{np.Point.Latitude},{np.Point.Longitude}";
                if (seenLocations.Contains(key)) continue;
                seenLocations.Add(key);

                kml.AppendLine($"    <Placemark>");
                kml.AppendLine($"      <name>{EscapeXml(np.Point.Name)}</name>");
                kml.AppendLine($"      <styleUrl>#sourceIcon</styleUrl>");
                kml.AppendLine($"      <Point><coordinates>" +
                    $"{np.Point.Longitude.ToString(CultureInfo.InvariantCulture)}," +
                    $"{np.Point.Latitude.ToString(CultureInfo.InvariantCulture)}," +
                    $"0</coordinates></Point>");
                kml.AppendLine("    </Placemark>");
            }
        }
        kml.AppendLine("  </Folder>");

        // 连线
        foreach (var m in result.Matches)
        {
            // Each query's lines go in their own folder, hidden by default through visibility 0.
            kml.AppendLine($"  <Folder><name>{EscapeXml(m.QueryPoint.Name)}-最近位置</name><visibility>0</visibility>");

            int rank = 1;
            foreach (var np in m.NearestPoints)
            {
                // Ranks 1 to 3 map to line1 to line3, the only line styles defined above.
                string lineStyle = $"line{rank}";
                kml.AppendLine($"    <Placemark>");
                kml.AppendLine($"      <name>{EscapeXml(np.Point.Name)} ({np.DistanceFormatted})</name>");
                kml.AppendLine($"      <styleUrl>#{lineStyle}</styleUrl>");
                kml.AppendLine($"      <LineString><coordinates>");
                kml.AppendLine($"        {m.QueryPoint.Longitude.ToString(CultureInfo.InvariantCulture)}," +
                    $"{m.QueryPoint.Latitude.ToString(CultureInfo.InvariantCulture)},0");
                kml.AppendLine($"        {np.Point.Longitude.ToString(CultureInfo.InvariantCulture)}," +
                    $"{np.Point.Latitude.ToString(CultureInfo.InvariantCulture)},0");
                kml.AppendLine("      </coordinates></LineString>");
                kml.AppendLine("    </Placemark>");

                // 距离标签
                double midLat = (m.QueryPoint.Latitude + np.Point.Latitude) / 2;
                // The label sits at the plain average of the two positions in degrees, e.g.
                // longitudes 111.72 and 111.73 give 111.725.
                double midLon = (m.QueryPoint.Longitude + np.Point.Longitude) / 2;
                kml.AppendLine($"    <Placemark>");
                // The label placemark sets only a text style, red at 1.2 scale, and references no
                // icon style.
                kml.AppendLine($"      <name>{np.DistanceFormatted}</name>");
                kml.AppendLine($"      <Style><LabelStyle>" +
                    $"<color>ff0000ff</color><scale>1.2</scale></LabelStyle></Style>");
                kml.AppendLine($"      <Point><coordinates>" +
                    $"{midLon.ToString(CultureInfo.InvariantCulture)}," +
                    $"{midLat.ToString(CultureInfo.InvariantCulture)},0" +
                    $"</coordinates></Point>");
                kml.AppendLine("    </Placemark>");

                rank++;
            }
            kml.AppendLine("  </Folder>");
        }

        kml.AppendLine("</Document>");
        kml.AppendLine("</kml>");

        // An existing file at outputPath is replaced.
        File.WriteAllText(outputPath, kml.ToString(), Encoding.UTF8);
        Log($"KML 已生成: {outputPath}");
        return outputPath;
    }

    // ══════════════════════════════════════════════════════════════
    //  工具方法
    // ══════════════════════════════════════════════════════════════

    /// <summary>按列名关键词查找实际列名</summary>
    public static string? FindColumn(List<string> headers, params string[] candidates)
    {
        // Candidate order decides the result: each candidate is checked against all headers before
        // the next is tried, and the first header equal to or containing it wins. Example: headers
        // [地址名称, 经度] with candidates name, 名称 give 地址名称, because name matches none and 名称 is
        // contained in it.
        foreach (var c in candidates)
        {
            var found = headers.FirstOrDefault(h =>
                h.Equals(c, StringComparison.OrdinalIgnoreCase) ||
                h.Contains(c, StringComparison.OrdinalIgnoreCase));
            if (found != null) return found;
        }
        // Null tells callers that the column is absent.
        return null;
    }

    /// <summary>
    /// Builds the HTML popup for a placemark: one bold label and value per non-empty column in
    /// header order, then the photo as an image.
    /// </summary>
    private static string BuildDescription(
        Dictionary<string, string> row, List<string> headers,
        string? nameCol, string? photoCol)
    {
        var desc = new StringBuilder();
        desc.Append("<div style='font-family:Microsoft YaHei,sans-serif;font-size:13px;'>");
        foreach (var h in headers)
        {
            if (h == photoCol) continue;
            string val = row.GetValueOrDefault(h, "");
            if (!string.IsNullOrWhiteSpace(val))
                desc.Append($"<b>{EscapeHtml(h)}:</b> {EscapeHtml(val)}<br/>");
        }
        if (photoCol != null)
        {
            string url = row.GetValueOrDefault(photoCol, "");
            // Only values starting with http, in any letter case, become images. Other photo text
            // is left out, since the photo column was skipped in the loop above.
            if (!string.IsNullOrWhiteSpace(url) && url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                desc.Append($"<br/><img src='{EscapeHtml(url)}' style='max-width:300px;max-height:200px;'/>");
        }
        desc.Append("</div>");
        return desc.ToString();
    }

    /// <summary>
    /// Builds the HTML summary for a query point: its name and coordinates, then each nearest point
    /// with its rank, distance and coordinates.
    /// </summary>
    private static string BuildNearestDescription(NearestMatch m, DistanceUnit unit)
    {
        var desc = new StringBuilder();
        desc.Append("<div style='font-family:Microsoft YaHei,sans-serif;font-size:13px;'>");
        desc.Append($"<b>{EscapeHtml(m.QueryPoint.Name)}</b><br/>");
        desc.Append($"经度: {m.QueryPoint.Longitude:F5}<br/>");
        desc.Append($"纬度: {m.QueryPoint.Latitude:F5}<br/><br/>");
        desc.Append("<b>🏆 最近位置:</b><br/>");

        int rank = 1;
        foreach (var np in m.NearestPoints)
        {
            // Rank 1 is green, rank 2 amber, and any later rank red.
            string color = rank switch { 1 => "#10B981", 2 => "#F59E0B", _ => "#EF4444" };
            desc.Append($"<span style='color:{color}'>{rank}. {EscapeHtml(np.Point.Name)}  " +
                $"{np.DistanceFormatted}</span><br/>");
            desc.Append($"   {np.Point.Longitude:F5}, {np.Point.Latitude:F5}<br/>");
            rank++;
        }
        desc.Append("</div>");
        return desc.ToString();
    }

    /// <summary>
    /// Writes one Point placemark that references a style id the caller must already have defined
    /// in the document.
    /// </summary>
    private static void WritePlacemark(StringBuilder kml, KmlPlacemark pm, string styleId,
        KmlGenerateOptions options)
    {
        kml.AppendLine("    <Placemark>");
        kml.AppendLine($"      <name>{EscapeXml(pm.Name)}</name>");
        kml.AppendLine($"      <styleUrl>#{styleId}</styleUrl>");
        // The description is already escaped HTML and goes into CDATA unchanged.
        kml.AppendLine($"      <description><![CDATA[{pm.Description}]]></description>");

        // A timestamp is written only when the time cell is non-empty, and its text is passed
        // through as given.
        if (!string.IsNullOrEmpty(pm.Time))
            kml.AppendLine($"      <TimeStamp><when>{EscapeXml(pm.Time)}</when></TimeStamp>");

        // A missing altitude is written as 0.
        kml.AppendLine($"      <Point><coordinates>" +
            $"{pm.Longitude.ToString(CultureInfo.InvariantCulture)}," +
            $"{pm.Latitude.ToString(CultureInfo.InvariantCulture)}," +
            $"{pm.Altitude.GetValueOrDefault().ToString(CultureInfo.InvariantCulture)}" +
            $"</coordinates></Point>");
        kml.AppendLine("    </Placemark>");
    }

    /// <summary>
    /// Ampersands are replaced first. Otherwise the &amp; in each new entity would be escaped
    /// again, turning &amp;lt; into &amp;amp;lt;. Example: A&amp;B&lt;C becomes
    /// A&amp;amp;B&amp;lt;C.
    /// </summary>
    private static string EscapeXml(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
         .Replace("\"", "&quot;").Replace("'", "&apos;");

    /// <summary>
    /// The same ordering rule as EscapeXml applies, ampersand first.
    /// </summary>
    private static string EscapeHtml(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
         .Replace("\"", "&quot;");

    /// <summary>
    /// Replaces each character the platform forbids in file names with an underscore, e.g. a/b
    /// becomes a_b.
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    // ══════════════════════════════════════════════════════════════
    //  读取 Excel — 返回 (列名列表, 数据行列表)
    // ══════════════════════════════════════════════════════════════

    public static (List<string> Headers, List<Dictionary<string, string>> Rows) ReadExcel(
        string filePath, int sheetIndex = 0)
    {
        // The using declaration disposes the workbook once its values have been copied into plain
        // strings.
        using var wb = new XLWorkbook(filePath);
        // A sheet index out of range returns empty lists rather than throwing.
        var ws = wb.Worksheets.ElementAtOrDefault(sheetIndex);
        if (ws == null) return (new(), new());

        // A sheet with no used cells also returns empty lists.
        var used = ws.RangeUsed();
        if (used == null) return (new(), new());

        // 读表头
        var headers = new List<string>();
        // Headers are read from row 1 starting at column A, up to the last used column. A blank
        // header becomes 列N, e.g. 列4 for column D.
        for (int c = 1; c <= used.LastColumn().ColumnNumber(); c++)
        {
            string h = ws.Cell(1, c).GetString().Trim();
            headers.Add(string.IsNullOrEmpty(h) ? $"列{c}" : h);
        }

        // 读数据行
        var rows = new List<Dictionary<string, string>>();
        // Data starts at row 2 and runs to the last used row. Blank rows in between become rows of
        // empty strings, which the coordinate parsing later skips.
        for (int r = 2; r <= used.LastRow().RowNumber(); r++)
        {
            var row = new Dictionary<string, string>();
            for (int c = 0; c < headers.Count; c++)
                row[headers[c]] = ws.Cell(r, c + 1).GetString().Trim();
            rows.Add(row);
        }

        return (headers, rows);
    }

    /// <summary>读取工作表名列表</summary>
    public static List<string> GetSheetNames(string filePath)
    {
        // Names come back in workbook order, so a position here matches the sheetIndex that
        // ReadExcel takes.
        using var wb = new XLWorkbook(filePath);
        return wb.Worksheets.Select(ws => ws.Name).ToList();
    }

    // ══════════════════════════════════════════════════════════════
    //  生成模板
    // ══════════════════════════════════════════════════════════════

    /// <summary>生成 KML 输入表模板</summary>
    public static void GenerateTemplate(string outputPath)
    {
        // Writes a two-sheet sample workbook whose headers are among the candidates FindColumn
        // searches. The first sheet serves as the query table and the second as the source table.
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("查询点");

        // 表头
        string[] headers = { "名称", "经度", "纬度" };
        for (int i = 0; i < headers.Length; i++)
            ws.Cell(1, i + 1).Value = headers[i];
        ws.Range(1, 1, 1, 3).Style.Font.Bold = true;

        // 示例数据
        ws.Cell(2, 1).Value = "测点001";
        // Coordinates are stored as text in decimal degrees, the first form ParseCoordinate
        // accepts.
        ws.Cell(2, 2).Value = "111.71995";
        ws.Cell(2, 3).Value = "29.01645";

        ws.Cell(3, 1).Value = "测点002";
        ws.Cell(3, 2).Value = "111.72500";
        ws.Cell(3, 3).Value = "29.02000";

        ws.Columns().AdjustToContents();

        // 第二个工作表: 数据源
        var ws2 = wb.Worksheets.Add("数据源");
        ws2.Cell(1, 1).Value = "名称";
        ws2.Cell(1, 2).Value = "经度";
        ws2.Cell(1, 3).Value = "纬度";
        ws2.Range(1, 1, 1, 3).Style.Font.Bold = true;

        ws2.Cell(2, 1).Value = "项目A";
        ws2.Cell(2, 2).Value = "111.71000";
        ws2.Cell(2, 3).Value = "29.02000";

        ws2.Cell(3, 1).Value = "项目B";
        ws2.Cell(3, 2).Value = "111.73000";
        ws2.Cell(3, 3).Value = "29.04000";

        ws2.Columns().AdjustToContents();

        wb.SaveAs(outputPath);
    }

}
