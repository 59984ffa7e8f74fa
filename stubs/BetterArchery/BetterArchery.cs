// Stand-in for the Better Archery mod, loaded only as an installed mod would be: its flag that a
// container is open, which keeps its quiver rows out of the way.
namespace BetterArchery
{
    public static class BetterArchery
    {
        public static bool IsContainerOpen;
    }
}
