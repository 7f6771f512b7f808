// Stand-in for the SOMA ad SDK (SOMAWP7.SomaAd): serves the ad that the settings SOMA_AD_IMAGE
// (a PNG file) and SOMA_AD_URI (its address) name, and none when no image is named.
namespace SOMAWP7
{
    using System;
    using System.IO;
    using System.IO.IsolatedStorage;

    public class SomaAd
    {
        public int Adspace { get; set; }
        public int Pub { get; set; }
        public int AdSpaceHeight { get; set; }
        public int AdSpaceWidth { get; set; }
        public string Status { get; private set; }
        public string Uri { get; private set; }
        public string AdImageFileName { get; private set; }
        public bool ImageOK { get; private set; }

        public void GetAd()
        {
            string image = Environment.GetEnvironmentVariable("SOMA_AD_IMAGE");
            if (string.IsNullOrEmpty(image))
            {
                return;
            }

            // The game reads the ad's image from the isolated store
            string name = Path.GetFileName(image);
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (Stream source = File.OpenRead(image))
            using (Stream target = store.CreateFile(name))
            {
                source.CopyTo(target);
            }

            AdImageFileName = name;
            Uri = Environment.GetEnvironmentVariable("SOMA_AD_URI");
            Status = "success";
            ImageOK = true;
        }
    }
}
