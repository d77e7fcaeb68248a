namespace Ixnevia.Client
{
    /// <summary>
    /// Handles versions
    /// </summary>
    class VersionNumber
    {
        /// <summary>
        /// VERSION_MAJ
        /// </summary>
        public const string VERSION_MAJ = "0";

        /// <summary>
        /// VERSION_MIN
        /// </summary>
        public const string VERSION_MIN = "118";

        /// <summary>
        /// VERSION_REL
        /// </summary>
        public const string VERSION_REL = "3";

        /// <summary>
        /// VERSION_BLD
        /// </summary>
        public const string VERSION_BLD = "8";

        /// <summary>
        /// VERSION_NUMBER
        /// </summary>
        public const string VERSION_NUMBER = "0.118.3.8";

        /// <summary>
        /// COMPANY_NAME
        /// </summary>
        public const string COMPANY_NAME = "Ixnevia LTD";

        /// <summary>
        /// COPYRIGHT
        /// </summary>
        public const string COPYRIGHT = "Copyright Ixnevia © 2018";

        /// <summary>
        /// PRODUCT_NAME
        /// </summary>
        public const string PRODUCT_NAME = "Ixnevia";

        /// <summary>
        /// ASSEMBLY_CONFIGURATION
        /// </summary>
        public const string ASSEMBLY_CONFIGURATION = "Release";

    }
}
