// Stand-in for Jotunn's CraftingStations and PieceTables name constants: the vanilla prefab names the plug-in refers to.
namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public const string None = "";
        public const string Workbench = "piece_workbench";
    }

    public static class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
    }
}
