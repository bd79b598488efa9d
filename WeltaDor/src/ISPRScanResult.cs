/*
 * Per-pixel result of an angle scan. SPRScanResult implements it; nothing calls through the
 * interface, so it declares no members.
 */
namespace WeltaDor
{
    public interface ISPRScanResult
    {
    }
}
