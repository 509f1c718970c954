namespace Information
{
    public class GenericInformation
    {
        /// <summary>
        /// Consts are copied into callers when compiled, so changing one requires rebuilding them.
        /// </summary>
        public const string Company            = "Welnetor";
        public const string CompanyName            = "Welnetor Systems Pvt Ltd";
        public const string CompanyCopyright       = "Copyright (c) 2022, Welnetor Systems Pvt. Ltd.";
        public const string AppName               = "Welnetor process filter Manager";
        public const string AppShortName           = "APFM";
    }
}
