namespace PrivoRix.Services
{
    public static partial class TerrenoService
    {
    }
}
