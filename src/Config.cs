/*
 * Holds compile-time settings shared by the rest of the program: service endpoints, version
 * numbers, timer intervals in the units their names carry, the display brand and the names used to
 * reach a driver.
 */
namespace MiriTec
{
    static class Config
    {
        public const string ApiUrl       = "https://panel.gameserver.example/ac";
        public const string DownloadPage = "https://panel.gameserver.example/anticheat";
        public const string Version      = "2.1.1";

        public const int ProtocolVersion = 2;

        public const int HeartbeatSeconds  = 10;
        public const int ScanSeconds       = 5;
        public const int IntegritySeconds  = 3;
        public const int BlacklistMinutes  = 10;
        public const int SessionSeconds    = 300;

        public const string BrandName = "FENVONIX";

        public const string DriverDeviceName  = @"\\.\CSAreaAC";
        public const string DriverServiceName = "MiriTec";
    }
}
