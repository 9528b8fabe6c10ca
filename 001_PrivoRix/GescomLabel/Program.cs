namespace GescomLabel;

static class Program
{
    [STAThread]
    public static void Main(string[] args) => PrivoRix.LabelInicio.Abrir(args);
}
