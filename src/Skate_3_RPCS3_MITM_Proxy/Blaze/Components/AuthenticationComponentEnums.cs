/*
 * Names component numbers, and command numbers inside the authentication and util components, as
 * they appear in packet headers.
 */
namespace Skate_3_RPCS3_MITM_Proxy.Blaze.Components
{
    public enum BlazeComponent : int
    {
        Authentication = 0x1,
        Gamemanager = 0x4,
        Util = 0x9
    }

    public enum AuthenticationMessageType : ushort
    {
        expressLogin = 0x3c,
        ps3Login = 0xc8,
    }

    public enum UtilMessageType : ushort
    {
        userSettingsSave = 0xb,
    }
}
