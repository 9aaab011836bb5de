namespace MsiCleaner
{
    public partial class App
    {
    }
}
