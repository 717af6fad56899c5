// Stand-in for Jotunn's main plug-in class: only its GUID, written from the plug-in's calls.
namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}
