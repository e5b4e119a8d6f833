/*
 * Demo server identity and license constants; as const, their values are compiled into every
 * assembly that references them.
 */
namespace WelreRel.Common.CentralHub
{
    public sealed class Constants
    {
        public const string DEMO_SERVER_IDENTITY__IDENTITY = "Demo";
        public const string DEMO_LICENSE__LICENSE_NAME     = "DemoLicenseName";
        public const string DEMO_LICENSE__LICENSE_KEY      = "DemoLicenseKey";
    }
}
