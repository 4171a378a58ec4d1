/*
 * Holds one shared constant, MagicByte, with the byte value zero.
 */
namespace KafkaMagic.Core.Connector
{
    public static class Constants
    {
        public const byte MagicByte = 0;
    }
}
