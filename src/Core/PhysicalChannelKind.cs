/*
 * Lists two physical channel kinds: WiFi and a secondary channel.
 */
namespace ZalveVik.Core;

public enum PhysicalChannelKind
{
    WiFi,
    Secondary,
}
