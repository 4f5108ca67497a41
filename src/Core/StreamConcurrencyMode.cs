/*
 * Defines three concurrency modes with explicit doubling values: 2, 4, 8.
 */
namespace ZalveVik.Core;

public enum StreamConcurrencyMode
{
    Eco = 2,
    Turbo = 4,
    Max = 8
}
