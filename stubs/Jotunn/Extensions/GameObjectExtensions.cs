// Stand-in for Jotunn's extension namespace: the plug-in imports it but calls none of its methods.
namespace Jotunn.Extensions
{
    public static class GameObjectExtensions
    {
    }
}
