// Stand-in for Silverlight's System.Windows.Browser: no browser page hosts the application here, so a
// script handed to the page is written to standard error, where the host shows it.
namespace System.Windows.Browser
{
    public static class HtmlPage
    {
        public static HtmlWindow Window { get; } = new HtmlWindow();
    }

    public class HtmlWindow
    {
        public object Eval(string code)
        {
            Console.Error.WriteLine(code);
            return null;
        }
    }
}
