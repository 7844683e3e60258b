/*
 * Reads a subcommand from the first argument, runs one library call for it and prints what comes
 * back. "scanner" looks up a section's scanner and USB information, then queries or sets the
 * device by VID and PID or by address. "permit" asks the transfer-permit checker. "connect",
 * "upload" and "cleanup" each use a fresh DORRAVELSharePoint and print its result with its last
 * error ID and message. The exit code is 0 when a command ran and 2 when the arguments matched no
 * command.
 */
using System;
using Brooklyn;
using ScannerInfoWrapper;
using SharePointLib;

namespace Example
{
    /// <summary>
    /// 3 つのライブラリのジョブをコマンドラインから呼ぶ例。
    /// Runs each job of the three libraries from the command line, as a caller does.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments the command is empty and falls through to the usage text.
            string command = args.Length > 0 ? args[0] : "";
            if (command == "scanner" && args.Length >= 2)
            {
                // The time zone argument is optional; null makes Scanner skip setting it.
                Scanner(args[1], args.Length > 2 ? args[2] : null);
            }
            else if (command == "permit" && args.Length == 4)
            {
                using (TransferPermitChecker checker = new TransferPermitChecker())
                {
                    // Sends the checker's log lines to the console.
                    checker.LoggerInjector(Console.WriteLine);
                    // Blocks on the task's Result. The arguments are country, server URL and code,
                    // in that order, and a null body prints as "(null)".
                    var (body, status) = checker.GetAsync(args[1], args[2], args[3]).Result;
                    Console.WriteLine($"body: {body ?? "(null)"}, status: {status}");
                }
            }
            else if (command == "connect" && args.Length == 2)
            {
                DORRAVELSharePoint sharePoint = new DORRAVELSharePoint();
                // IntPtr.Zero passes no owner window handle; the returned number is printed as
                // text.
                Report(sharePoint, sharePoint.ConnectTest(args[1], IntPtr.Zero).ToString());
            }
            else if (command == "upload" && args.Length == 3)
            {
                DORRAVELSharePoint sharePoint = new DORRAVELSharePoint();
                Report(sharePoint, sharePoint.Upload(args[1], args[2], IntPtr.Zero).ToString());
            }
            else if (command == "cleanup")
            {
                DORRAVELSharePoint sharePoint = new DORRAVELSharePoint();
                sharePoint.DeleteTempFiles();
                // DeleteTempFiles returns nothing, so only a fixed text is printed with the error
                // ID and message.
                Report(sharePoint, "temp_ files deleted");
            }
            else
            {
                // Any wrong argument count also lands here; for example, "upload URL" with only
                // two arguments.
                Console.Error.WriteLine("usage: Example.exe scanner SECTION [TIMEZONE] | permit COUNTRY SERVER_URL CODE"
                    + " | connect SITE | upload URL FILE | cleanup");
                return 2;
            }
            return 0;
        }

        private static void Scanner(string section, string timeZone)
        {
            ScannerInformation info = ScannerInformation.GetScannerInformation(section);
            ScannerInformation usb = ScannerInformation.GetUSBInformation(section);
            // Both lookups must find the section; if either gives null, nothing more is tried.
            if (info == null || usb == null)
            {
                Console.WriteLine($"{section}: not found");
                return;
            }
            Console.WriteLine($"{info.SectionName}: VID {info.VID}, PID {info.PID}, address '{info.IPAddressOrNodeName}', USB {info.IsUSB}");
            Console.WriteLine($"USB information: VID {usb.VID}, PID {usb.PID}");
            // A USB scanner is checked by VID and PID only, and none of the time calls run for it.
            if (info.IsUSB)
            {
                Console.WriteLine($"online: {ScannerInformation.IsOnline(info.VID, info.PID)}");
                return;
            }
            string destination = info.IPAddressOrNodeName;
            Console.WriteLine($"online: {ScannerInformation.IsOnline(destination)}");
            if (timeZone != null)
            {
                // int.Parse throws on a non-numeric argument. The set runs before the read below,
                // so the printed zone shows the new value.
                Console.WriteLine($"set time zone {timeZone}: {ScannerInformation.SetDeviceTimeZone(destination, int.Parse(timeZone))}");
            }
            Console.WriteLine($"time zone: {ScannerInformation.GetDeviceTimeZone(destination)}");
            // Sets the date and time, then reads them back; both calls print only their result.
            Console.WriteLine($"set date and time: {ScannerInformation.SetDateTime(destination)}");
            Console.WriteLine($"get date and time: {ScannerInformation.GetDateTime(destination)}");
        }

        private static void Report(DORRAVELSharePoint sharePoint, string result)
        {
            Console.WriteLine($"result: {result}, {sharePoint.GetErrorID()}, {sharePoint.GetErrorMessage()}");
        }
    }
}
