// Stand-in replacement for part of the Wlniao framework, written from its callers in src/.
namespace Wlniao.Text
{
    public static class Encoding
    {
        static Encoding() => System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        public static System.Text.Encoding GB2312 => System.Text.Encoding.GetEncoding("GB2312");
    }
}
