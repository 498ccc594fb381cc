/*
 * Lists the two ways an LTE link can be configured.
 */
namespace RalteVex.Mikrotik.Configuration;

public enum LteMode
{
    HiLink,
    Modem,
}
