/*
 * Activation window for the Pro licence, built on LicenseService.Instance. The constructor shows
 * the machine code from GetMachineCode and an optional QR image read from disk. The copy button
 * puts the machine code on the Windows clipboard through direct user32 and kernel32 calls,
 * retrying once and falling back to a warning box. The activate button trims the pasted code and
 * passes it to Activate. On success it reads ExpiresAt, ActivatedAt and Months back from the same
 * service to build the confirmation message, then closes with DialogResult true.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using LanriVik.Services;

namespace LanriVik.Views;

public partial class ActivationDialog : Window
{
    /// <summary>
    /// Set only after LicenseService.Instance.Activate has returned true, so callers can check it
    /// after the dialog closes.
    /// </summary>
    public bool ActivationSucceeded { get; private set; }

    public ActivationDialog()
    {
        InitializeComponent();
        LoadMachineCode();
        LoadQRCode();
    }

    private void LoadMachineCode()
    {
        TxtMachineCode.Text = LicenseService.Instance.GetMachineCode();
    }

    private void LoadQRCode()
    {
        // Any failure while searching for or decoding the image is swallowed, so a missing or
        // broken QR file never blocks the dialog.
        try
        {
            // Try assets/ subfolder first, then base dir
            string[] searchPaths = {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "wechat_qr.png"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wechat_qr.png")
            };

            string? found = null;
            // The first existing path wins, so a copy under assets takes precedence over one in
            // the base directory.
            foreach (var p in searchPaths)
            {
                if (File.Exists(p)) { found = p; break; }
            }

            if (found != null)
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(found, UriKind.Absolute);
                // OnLoad reads the whole file during EndInit, so the file is not kept open, and
                // Freeze then makes the bitmap immutable.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                QRCodeImage.Source = bmp;
            }
            else
            {
                // With no image found, the QR area is collapsed rather than left as an empty box.
                QRCodeImage.Visibility = Visibility.Collapsed;
            }
        }
        catch { }
    }

    private void CopyMachineCode_Click(object sender, RoutedEventArgs e)
    {
        var text = TxtMachineCode.Text;
        if (string.IsNullOrEmpty(text)) return;

        try
        {
            // A zero owner handle opens the clipboard for the current task; if another process
            // holds it, the code waits 500 ms and tries once more before giving up with a warning.
            if (!OpenClipboard(IntPtr.Zero))
            {
                System.Threading.Thread.Sleep(500);
                if (!OpenClipboard(IntPtr.Zero))
                {
                    MessageBox.Show("自动复制失败，请手动选择机器码复制", "提示",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // Clears the previous contents and makes this task the clipboard owner, which
            // SetClipboardData needs.
            EmptyClipboard();
            // UTF-16 uses two bytes per char, plus room for a terminating null; for example,
            // "ABCD" needs (4 + 1) * 2 = 10 bytes.
            int dataLength = ((text.Length + 1) * 2);
            IntPtr hGlobal = GlobalAlloc(GMEM_MOVEABLE, (UIntPtr)dataLength);
            if (hGlobal == IntPtr.Zero)
            {
                CloseClipboard();
                MessageBox.Show("自动复制失败，请手动选择机器码复制", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            IntPtr pGlobal = GlobalLock(hGlobal);
            Marshal.Copy(text.ToCharArray(), 0, pGlobal, text.Length);
            // Writes the null terminator right after the last char; for four chars that is byte
            // offset 8.
            Marshal.WriteInt16(pGlobal + text.Length * 2, 0);
            GlobalUnlock(hGlobal);

            // CF_UNICODETEXT marks the block as null-terminated UTF-16 text; once the call
            // succeeds, the system owns the memory block, so it is not freed here.
            SetClipboardData(CF_UNICODETEXT, hGlobal);
            CloseClipboard();

            MessageBox.Show("机器码已复制到剪贴板", "复制成功", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch
        {
            // Closing is tried again in case the exception happened while the clipboard was still
            // open; a failure to close is ignored.
            try { CloseClipboard(); } catch { }
            MessageBox.Show("自动复制失败，请手动选择机器码复制", "提示",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        // A null Text becomes an empty string, so the empty check below covers both cases.
        var code = TxtActivationCode.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(code))
        {
            ShowError("请粘贴激活码");
            return;
        }

        if (LicenseService.Instance.Activate(code))
        {
            ActivationSucceeded = true;
            var svc = LicenseService.Instance;
            // A null ExpiresAt is shown as a permanent licence.
            string expiryStr = svc.ExpiresAt == null ? "永久"
                : $"{svc.ExpiresAt.Value:yyyy-MM-dd HH:mm}";
            // Codes starting with 'm' that have an expiry show minutes instead of months, measured
            // from ActivatedAt or, if that is null, from now; for example, activation at 10:00 and
            // expiry at 10:30 gives "30".
            string durationHint = code.StartsWith('m') && svc.ExpiresAt != null
                ? $"{(svc.ExpiresAt.Value - (svc.ActivatedAt ?? DateTime.UtcNow)).TotalMinutes:F0}分钟 (测试)"
                : $"{svc.Months}个月";
            MessageBox.Show(
                $"恭喜! Pro 版已激活!\n\n" +
                $"订阅时长: {durationHint}\n" +
                $"到期时间: {expiryStr}\n\n" +
                $"所有批量功能已解锁。",
                "激活成功",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            // Setting DialogResult closes a dialog opened with ShowDialog and returns true to the
            // caller.
            DialogResult = true;
        }
        else
        {
            ShowError("激活码无效，请检查后重试。\n\n如需帮助请联系客服");
        }
    }

    /// <summary>
    /// Shows the message inline in the dialog; nothing in this class hides it again.
    /// </summary>
    private void ShowError(string message)
    {
        TxtError.Text = message;
        TxtError.Visibility = Visibility.Visible;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Closes the dialog with a false result while ActivationSucceeded stays false.
        DialogResult = false;
    }

    #region Clipboard

    private const uint CF_UNICODETEXT = 13;
    private const uint GMEM_MOVEABLE = 0x0002;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(IntPtr hWndNewOwner);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalLock(IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalUnlock(IntPtr hMem);

    #endregion
}
