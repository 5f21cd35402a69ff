/*
 * Saves each WPF window's position, size and state to the current user's registry when the window
 * closes, and restores them when it is next created. Attach hooks two handlers to the window, and
 * both derive the subkey from the window's runtime type name. All windows of one type therefore
 * share one saved entry, and the last one closed wins. Restoring applies the bounds only when all
 * four values exist and still overlap a monitor, and then applies the state. Any failure in either
 * handler is logged and swallowed.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Microsoft.Win32;
using System.Drawing;

namespace InventoryService.Services
{
    public static class WindowStateManager
    {
        private const string BaseRegistryKey = @"SOFTWARE\ZenbeVo\InventoryService\Windows";

        /// <summary>
        /// Call this before the window is shown, because restoring runs on SourceInitialized.
        /// Calling it twice on the same window subscribes both handlers twice.
        /// </summary>
        public static void Attach(Window window)
        {
            if (window == null) throw new ArgumentNullException(nameof(window));
            
            window.SourceInitialized += Window_SourceInitialized;
            window.Closing += Window_Closing;
        }

        private static void Window_SourceInitialized(object? sender, EventArgs e)
        {
            if (sender is not Window window) return;
            
            var key = window.GetType().Name;
            // OpenSubKey opens the key read-only and returns null when nothing was saved, as on
            // first run. In that case the window keeps its default placement.
            using (var registryKey = Registry.CurrentUser.OpenSubKey($"{BaseRegistryKey}\\{key}"))
            {
                if (registryKey != null)
                {
                    try
                    {
                        var top = registryKey.GetValue("Top");
                        var left = registryKey.GetValue("Left");
                        var width = registryKey.GetValue("Width");
                        var height = registryKey.GetValue("Height");

                        if (top != null && left != null && width != null && height != null)
                        {
                            double t = Convert.ToDouble(top);
                            double l = Convert.ToDouble(left);
                            double w = Convert.ToDouble(width);
                            double h = Convert.ToDouble(height);

                            // Verify the window is on-screen. The saved values are device-independent
                            // units, so they are scaled to the screens' physical pixels first.
                            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(window);
                            // For example, saved values of left 100, top 50 and 800 by 600 at 150%
                            // scaling are checked as 150, 75 and 1200 by 900 pixels.
                            if (IsOnScreen(l * dpi.DpiScaleX, t * dpi.DpiScaleY, w * dpi.DpiScaleX, h * dpi.DpiScaleY))
                            {
                                window.Top = t;
                                window.Left = l;
                                window.Width = w;
                                window.Height = h;
                            }
                        }

                        // The state is applied after the bounds, so a window restored as Maximized
                        // has the saved size to return to when it is un-maximized.
                        var stateVal = registryKey.GetValue("WindowState");
                        if (stateVal != null && Enum.TryParse<WindowState>(stateVal.ToString(), out var ws))
                        {
                            // Never restore into a minimized state, fall back to Normal
                            window.WindowState = ws == WindowState.Minimized ? WindowState.Normal : ws;
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error($"Failed to restore window state for {key}", ex);
                    }
                }
            }
        }

        private static void Window_Closing(object? sender, CancelEventArgs e)
        {
            if (sender is not Window window) return;

            var key = window.GetType().Name;
            try
            {
                // CreateSubKey opens the subkey for writing, creating it and any missing parents
                // on the first close.
                using (var registryKey = Registry.CurrentUser.CreateSubKey($"{BaseRegistryKey}\\{key}"))
                {
                    if (registryKey != null)
                    {
                        // Must save RestoreBounds if it's maximized so we can recover to a proper size
                        if (window.WindowState == WindowState.Normal)
                        {
                            registryKey.SetValue("Top", window.Top);
                            registryKey.SetValue("Left", window.Left);
                            registryKey.SetValue("Width", window.Width);
                            registryKey.SetValue("Height", window.Height);
                        }
                        else
                        {
                            registryKey.SetValue("Top", window.RestoreBounds.Top);
                            registryKey.SetValue("Left", window.RestoreBounds.Left);
                            registryKey.SetValue("Width", window.RestoreBounds.Width);
                            registryKey.SetValue("Height", window.RestoreBounds.Height);
                        }
                        
                        // The state is saved as its enum name, such as Maximized, which
                        // Enum.TryParse reads back on restore.
                        registryKey.SetValue("WindowState", window.WindowState.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error($"Failed to save window state for {key}", ex);
            }
        }

        /// <summary>
        /// Returns true if the rectangle, in physical pixels, overlaps any monitor's working area by
        /// even one pixel. The doubles are truncated to int first.
        /// </summary>
        private static bool IsOnScreen(double left, double top, double width, double height)
        {
            // The casts drop fractions, so 150.9 becomes 150.
            var windowRect = new Rectangle((int)left, (int)top, (int)width, (int)height);
            var allScreens = System.Windows.Forms.Screen.AllScreens;
            
            foreach (var screen in allScreens)
            {
                // IntersectsWith needs a real overlap. A rectangle that only touches a working
                // area's edge, or lies on a monitor no longer attached, yields false.
                if (screen.WorkingArea.IntersectsWith(windowRect))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
