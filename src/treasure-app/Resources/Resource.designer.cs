namespace treasure
{
    public partial class Resource
    {
        public partial class Id
        {
            public const int deviceInfo = 0x7f050000;
            public const int secretText = 0x7f050001;
            public const int startAll = 0x7f050002;
            public const int location = 0x7f050003;
            public const int status = 0x7f050004;
        }

        public partial class Layout
        {
            public const int Main = 0x7f030000;
            public const int Navi = 0x7f030001;
        }
    }
}
