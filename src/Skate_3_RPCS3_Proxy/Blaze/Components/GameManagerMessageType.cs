/*
 * Gives names to game-manager command numbers, declared out of numeric order.
 */
namespace Skate_3_RPCS3_Proxy.Blaze.Components
{
    public enum GameManagerMessageType : ushort
    {
        setPlayerCapacity = 0x05,
        setGameAttributes = 0x07,
        createGame = 0x19,
        startMatchmaking = 0x0d,
        migrateAdminPlayer = 0x6e,
    }
}
