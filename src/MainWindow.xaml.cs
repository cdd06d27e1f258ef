/*
 * Changes the brightness of each display whose gamma ramp can be read, by writing new hardware
 * gamma ramps through GDI. The constructor walks the display devices, opens a device context for
 * each, and keeps in monitors its DC, its current ramp and the brightness level read back from
 * that ramp. Each slider change scales every saved level by the slider value and writes a linear
 * ramp built from it. Closing the window writes the saved ramps back and deletes the DCs.
 */
using System;
using System.Collections.Generic;

namespace WpfApplication1
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        public MainWindow()
        {
            InitializeComponent();
            DISPLAY_DEVICE displayDevice = new DISPLAY_DEVICE(0);
            uint monitorId = 0;
            // EnumDisplayDevices returns false once monitorId runs past the last device, which
            // ends the loop. The same struct is reused, so its cb size stays set for each call.
            while (EnumDisplayDevices(null, monitorId, ref displayDevice, 0))
            {
                // Passing the device name rather than a driver makes the DC refer to that one
                // display, so the ramp calls act on it alone.
                IntPtr monitorDC = CreateDC(null, displayDevice.DeviceName, null, IntPtr.Zero);
                // Devices that give no DC, or whose ramp cannot be read, are left out, so monitors
                // holds only DCs with a saved ramp that must be put back and deleted on close.
                if (monitorDC != IntPtr.Zero)
                {
                    DisplayParams displayParams = new DisplayParams();
                    displayParams.dc = monitorDC;
                    displayParams.defaultRamp = new RAMP();
                    if (GetDeviceGammaRamp(monitorDC, ref displayParams.defaultRamp))
                    {
                        // Stored so the slider scales relative to each display's starting level
                        // instead of replacing it.
                        displayParams.defaultBrightness = getBrightness(displayParams.defaultRamp);
                        monitors.Add(displayParams);
                    }
                    else
                    {
                        DeleteDC(monitorDC);
                    }
                }
                ++monitorId;
            }
        }

        private void sliderBrightness_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            foreach (DisplayParams param in monitors)
            {
                // The slider value multiplies the saved level. With a saved level of 1 and a
                // slider value of 0.5, the ramp tops out at 32767, about half of 0xffff.
                RAMP rampEx = createBrightnessRamp((float)(sliderBrightness.Value * param.defaultBrightness));
                SetDeviceGammaRamp(param.dc, ref rampEx);
            }
        }

        private void window1_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            foreach (DisplayParams param in monitors)
            {
                // The saved ramp is written back before DeleteDC, because the DC is needed to set
                // it.
                SetDeviceGammaRamp(param.dc, ref param.defaultRamp);
                DeleteDC(param.dc);
            }
        }

        /// <summary>
        /// One entry per display kept in monitors. It is a class, so the closing loop can pass its
        /// defaultRamp field by ref from the foreach variable.
        /// </summary>
        private class DisplayParams
        {
            public IntPtr dc;
            public RAMP defaultRamp;
            public float defaultBrightness;
        }

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        public static extern IntPtr CreateDC(String strDriver, String strDevice, String strOutput, IntPtr pData);

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        public static extern bool DeleteDC(IntPtr hdc);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

        public struct DISPLAY_DEVICE
        {
            public int cb;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceString;
            public int StateFlags;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceID;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceKey;

            /// <summary>
            /// A struct constructor must assign every field before it uses this, hence cb = 0
            /// first. Marshal.SizeOf(this) then puts the marshalled size in cb, which
            /// EnumDisplayDevices expects there. The flags argument only seeds StateFlags.
            /// </summary>
            public DISPLAY_DEVICE(int flags)
            {
                cb = 0;
                StateFlags = flags;
                DeviceName = new string(' ', 32);
                DeviceString = new string(' ', 128);
                DeviceID = new string(' ', 128);
                DeviceKey = new string(' ', 128);
                cb = System.Runtime.InteropServices.Marshal.SizeOf(this);
            }
        }

        private delegate bool MonitorEnumDelegate(IntPtr hMonitor, IntPtr hdcMonitor, ref System.Windows.Rect lprcMonitor, IntPtr dwData);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumDelegate lpfnEnum, IntPtr dwData);

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        public static extern bool SetDeviceGammaRamp(IntPtr hDC, ref RAMP lpRamp);

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool GetDeviceGammaRamp(IntPtr hdc, ref RAMP lpRamp);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll", ExactSpelling = true)]
        public static extern IntPtr MonitorFromWindow(IntPtr handle, Int32 flags);

        /// <summary>
        /// Three 256-entry 16-bit channels, marshalled inline in the layout that GetDeviceGammaRamp
        /// and SetDeviceGammaRamp read and write.
        /// </summary>
        public struct RAMP
        {
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 256)]
            public ushort[] Red;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 256)]
            public ushort[] Green;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 256)]
            public ushort[] Blue;
        }

        /// <summary>
        /// Builds the same straight line for all three channels, from mn at index 0 to mx at index
        /// 255. Below 1 the top is lowered: 0.5 gives mx 32767, so entry 255 is 32767. Above 1 the
        /// bottom is raised: 1.5 gives mn 32767, so entry 0 is 32767 and entry 255 is 65535.
        /// Exactly 1 gives the identity line from 0 to 65535.
        /// </summary>
        public static RAMP createBrightnessRamp(float brightness)
        {
            ushort mn = 0, mx = 0xffff;
            if (brightness > 1)
            {
                mn = (ushort)((brightness - 1) * 0xffff);
            }
            if (brightness < 1)
            {
                mx = (ushort)(brightness * 0xffff);
            }
            RAMP oneScreenRampEx = new RAMP();
            oneScreenRampEx.Red = new ushort[256];
            oneScreenRampEx.Green = new ushort[256];
            oneScreenRampEx.Blue = new ushort[256];
            for (int l = 0; l < 256; ++l)
            {
                oneScreenRampEx.Red[l] = oneScreenRampEx.Blue[l] = oneScreenRampEx.Green[l] = (ushort)(mn + ((mx - mn) * l / 0xff));
            }
            return oneScreenRampEx;
        }

        /// <summary>
        /// Filled once by the constructor and then read by both the slider handler and the closing
        /// handler.
        /// </summary>
        private List<DisplayParams> monitors = new List<DisplayParams>();

        /// <summary>
        /// Undoes createBrightnessRamp by reading only the first and last red entries. A raised
        /// bottom of 32767 gives 1 + 32767/65535, about 1.5. A lowered top of 32767 gives about
        /// 0.5. A full red ramp from 0 to 65535 gives 1. Green, blue and the shape of the curve
        /// between the two ends are ignored.
        /// </summary>
        public static float getBrightness(RAMP ramp)
        {
            float result = 1;
            ushort min = ramp.Red[0];
            ushort max = ramp.Red[255];
            if (min > 0)
            {
                result = 1 + min / (float)0xffff;
            }
            else if (max < 0xffff)
            {
                result = max / (float)0xffff;
            }
            return result;
        }
    }
}
