using System;
using System.Windows.Forms;

static class Program
{
    internal static string Root = AppDomain.CurrentDomain.BaseDirectory;
    internal static bool Smoke;

    [STAThread]
    static void Main(string[] args)
    {
        Smoke = Array.IndexOf(args, "--smoke") >= 0;
        Application.EnableVisualStyles();
        // The trial gate comes first on every start; the lab opens only after an activation.
        if (TrialLicense.ShowGate()) Application.Run(new LabWindow(Root));
    }
}
