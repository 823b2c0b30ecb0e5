/*
 * The master feed: a JSON object whose version is "1" and whose exakt, assets, device and
 * application members give the other feeds' addresses, absolute or relative to the master feed.
 */
namespace Peldevio.Konfig
{
    public class Header
    {
        public string Version { get; set; }
    }

    public class FeedsV1 : Header
    {
        public string Exakt { get; set; }
        public string Assets { get; set; }
        public string Device { get; set; }
        public string Application { get; set; }
    }
}
