// Stand-in for the phone's browser (Microsoft.Phone.Tasks.WebBrowserTask): prints the address it would open.
namespace Microsoft.Phone.Tasks
{
    using System;

    public class WebBrowserTask
    {
        public Uri Uri { get; set; }

        public void Show()
        {
            Console.WriteLine(Uri);
        }
    }
}
