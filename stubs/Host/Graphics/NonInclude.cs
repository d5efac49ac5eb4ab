// Stand-in for the host application's developer mode switch.
namespace QUADATO.Harness.Graphics.NonInclude
{
    public static class RedPillMod
    {
        public static bool IsActive { get; set; }
    }
}
