/*
 * Holds brace-wrapped placeholder tokens for the storehouse file name, the server storehouse name
 * and the attachments password.
 */
namespace Solrovex.Storehouse
{
    public static class StorehouseConsts
    {
        public const string StorehouseFileNamePlaceholder = "{StorehouseFileName}";

        public const string ServerStorehouseNamePlaceholder = "{ServerStorehouseName}";

        public const string StorehouseAttachmentsPasswordPlaceholder = "{StorehouseAttachmentsPassword}";
    }
}
