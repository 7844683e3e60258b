using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace ScannerInfoWrapper
{
    // カメラ情報を保持するためのクラス。
    // Information class for a camera.
    public class ScannerInformation
    {
        public ScannerInformation(string sectionName, int vid, int pid, string ipOrNodeName, bool isUSB)
        {
            SectionName = sectionName;
            VID = vid;
            PID = pid;
            IPAddressOrNodeName = ipOrNodeName;
            IsUSB = isUSB;
        }
        //セクション名。識別用に使用する
        //Section Information, This uses for identification.
        public string SectionName { get; }

        //USBカメラのVID
        //If camera is USB, this value has VID on registry.
        public int VID { get; }

        //USBカメラのPID
        // If camera is USB, this value has PID on registry.
        public int PID { get; }

        //ネットワークカメラのIPアドレス、もしくはノード名
        // If camera is net, this value has IP address or NodeName on registry.
        public string IPAddressOrNodeName { get; }

        //USBカメラかどうか。
        //Check the camera is USB camera.
        public bool IsUSB { get; }

        // Get the camera information from registry.
        public static ScannerInformation GetScannerInformation(string sectionName)
        {
            StringBuilder driverName = new StringBuilder(256);
            Int32 VID;
            Int32 PID;
            StringBuilder ipOrNodeName = new StringBuilder(256);
            // If the native call fails before writing connectionType, the method returns null, so
            // this starting value never reaches the result.
            Int32 connectionType = 0; // 0 is WinUSB, 1 is Net.

            // Both StringBuilders are passed with a capacity of 256 as buffers for the native side
            // to fill. Text longer than that capacity cannot come back through them.
            if (!NativeMethods.GetScannerInfo(sectionName, driverName, out VID, out PID, ipOrNodeName, out connectionType))
            {
                return null;
            }

            // For USB devices this string is kept exactly as the native side returned it, with no
            // resolution.
            string ipAddressOrNodeName = ipOrNodeName.ToString();

            // Any nonzero type is treated as a network device and gets name resolution. Only
            // exactly 0 counts as USB, both here and in the IsUSB flag below.
            if (connectionType != 0)
            {
                ipAddressOrNodeName = ConvertHostnameToIpv4address(ipOrNodeName.ToString());
            }

            return new ScannerInformation(sectionName, VID, PID, ipAddressOrNodeName, connectionType == 0);
        }

        //DLLではホスト名からIPアドレスの変換ができないため、代替処理を用意
        // DLL can't give IP address from Hostname.
        static private string ConvertHostnameToIpv4address(string hostnameOrAddress)
        {
            if (string.IsNullOrEmpty(hostnameOrAddress))
            {
                return hostnameOrAddress;
            }

            // すでにIPアドレスなら何もしない
            // If it is already an IPv4 address, return it unchanged.
            IPAddress ip;
            // Only an IPv4 literal is returned unchanged here. An IPv6 literal fails the family
            // check and goes on to Dns.GetHostAddresses, so it comes back unchanged only if no
            // IPv4 address is found for it.
            if (IPAddress.TryParse(hostnameOrAddress, out ip) && ip.AddressFamily == AddressFamily.InterNetwork)
            {
                return hostnameOrAddress;
            }

            try
            {
                // Any resolution failure is caught and the original string is returned, so callers
                // never see a DNS exception. A host that resolves only to IPv6 also comes back
                // unchanged.
                IPAddress[] ipaddresses = Dns.GetHostAddresses(hostnameOrAddress);
                // The first IPv4 entry in resolver order wins. When a host has several IPv4
                // addresses, which one is used depends on the resolver's ordering.
                foreach (var ipaddress in ipaddresses)
                {
                    if (ipaddress.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return ipaddress.ToString();
                    }
                }
            }
            catch
            {
                return hostnameOrAddress;
            }

            // 変換できないパターンでは無変換で返す
            // If it can't be converted, return it unchanged.
            return hostnameOrAddress;
        }

        // USBカメラの接続確認。
        // Check whether the USB camera is online.
        static public bool IsOnline(int vid, int pid)
        {
            return NativeMethods.IsWinUSBDeviceOnline(vid, pid);
        }

        // ネットワークカメラの接続確認。
        // Check whether the network camera is online.
        static public bool IsOnline(string destination)
        {
            return NativeMethods.IsNetDeviceOnline(destination);
        }

        // カメラの時差設定をする。
        // Set the time zone.
        static public bool SetDeviceTimeZone(string destination, int nTimeZone)
        {
            // The native function returns an int, and any nonzero value is reported as success.
            return NativeMethods.SetNetDeviceTimeZone(destination, nTimeZone) != 0;
        }

        // カメラの時差設定を取得する。
        // Get the time zone.
        static public int GetDeviceTimeZone(string destination)
        {
            // The native result is passed through unchanged. Nothing here separates a failure code
            // from a real time-zone value.
            return NativeMethods.GetNetDeviceTimeZone(destination);
        }

        // レジストリからUSBカメラの情報だけを取得する。
        // Get the information about only USB camera from registry.
        static public ScannerInformation GetUSBInformation(string sectionName)
        {
            if (!NativeMethods.GetUSBInfo(sectionName, out int vid, out int pid))
            {
                return null;
            }

            // Only USB details are read here, so the address is always empty and IsUSB is always
            // true, whatever the section actually holds.
            return new ScannerInformation(
                  sectionName
                , vid
                , pid
                , ""
                , true);
        }

        // デバイス側のIPアドレスか、ノード名を元に日時を同期する。(通信時間による誤差あり)
        // Synchronize dates and times with device side IP address or node name. (There is error by the elapsed time of the communication.)
        static public bool SetDateTime(string destination)
        {
            return NativeMethods.SetDateTime(destination);
        }

        // デバイスの日時を取得する。
        // Get the date and time of the device.
        static public bool GetDateTime(string destination)
        {
            // Only the native success flag comes back, and no date or time value is returned to
            // the caller.
            return NativeMethods.GetDateTime(destination);
        }

        // DLLインポートクラス
        // DLL import class.
        internal static class NativeMethods
        {
            /// <summary>
            /// Every import uses the Unicode CharSet, so strings and StringBuilders are marshalled
            /// as UTF-16 wide strings. With the Cdecl convention the caller cleans up the stack.
            /// The bool results use the default Win32 BOOL marshalling, a 4-byte value.
            /// </summary>
            [DllImport("ScannerInfo.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern bool GetScannerInfo(string sectionName, StringBuilder driverName, out int VID, out int PID, StringBuilder ipOrNodeName, out int connectionType);

            [DllImport("ScannerInfo.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern bool IsWinUSBDeviceOnline(int vid, int pid);

            [DllImport("ScannerInfo.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern bool IsNetDeviceOnline(string destination);

            [DllImport("ScannerInfo.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int SetNetDeviceTimeZone(string destination, int nTimeZone);

            [DllImport("ScannerInfo.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int GetNetDeviceTimeZone(string destination);

            [DllImport("ScannerInfo.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern bool GetUSBInfo(string sectionName, out int VID, out int PID);

            [DllImport("ScannerInfo.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern bool SetDateTime(string destination);

            [DllImport("ScannerInfo.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern bool GetDateTime(string destination);
        }
    }
}
