// Stand-in for the terminal's hardware API (a device that a PC does not have): it reports a plain PC identity.
namespace BeHwApiProvider
{
    public interface IBeHwApi
    {
        string BrandTypeName { get; }
        int BrandId { get; }
        int HwType { get; }
    }

    public interface IBeHwApiFactory
    {
        IBeHwApi Create();
    }

    public class BeHwApiFactory : IBeHwApiFactory
    {
        public IBeHwApi Create()
        {
            return new PCHwApi();
        }

        private class PCHwApi : IBeHwApi
        {
            public string BrandTypeName
            {
                get { return "PC"; }
            }

            public int BrandId
            {
                get { return 0; }
            }

            public int HwType
            {
                get { return 0; }
            }
        }
    }
}
