using Microsoft.VisualBasic.ApplicationServices;
using Microsoft.VisualBasic.Devices;

namespace branovia.My
{
    // What Visual Basic generates for My, with the members that Module1 calls.
    internal static class MyProject
    {
        internal static ConsoleApplicationBase Application { get; } = new ConsoleApplicationBase();

        internal static Computer Computer { get; } = new Computer();
    }
}
