// Stand-in for Jotunn's main plug-in class: only its GUID (written from the plug-in's calls), plus a stand-in reset.
namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";

        // Stand-in only: forgets every custom item, piece, table and render and the OnVanillaPrefabsAvailable
        // subscribers, for a fresh start after UnityEngine.Host.Reset().
        public static void Reset()
        {
            Managers.PrefabManager.Reset();
            Managers.ItemManager.Instance.Clear();
            Managers.PieceManager.Instance.Clear();
            Managers.RenderManager.Instance.Rendered.Clear();
        }
    }
}
