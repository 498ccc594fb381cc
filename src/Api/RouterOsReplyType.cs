/*
 * Enumerates five kinds of reply a RouterOS API sentence can carry.
 */
namespace RalteVex.Mikrotik.Api;

public enum RouterOsReplyType
{
    Data,
    Done,
    Trap,
    Fatal,
    Empty,
}
