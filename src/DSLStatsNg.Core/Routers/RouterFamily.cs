/*
 * Declares the three router families that the code tells apart.
 */
namespace DSLStatsNg.Core.Routers;

public enum RouterFamily
{
    Broadcom,
    Thomson,
    Ralink
}
