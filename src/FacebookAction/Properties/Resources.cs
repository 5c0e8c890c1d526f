namespace FacebookAction.Properties
{
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.Reflection;
    using System.Resources;
    using System.Runtime.CompilerServices;

    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0"), DebuggerNonUserCode]
    internal class Resources
    {
        private static System.Resources.ResourceManager resourceMan;
        private static System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        internal static System.Resources.ResourceManager GetResourceManager()
        {
            if (Resources.resourceMan == null)
            {
                Resources.resourceMan = new System.Resources.ResourceManager("FacebookAction.Properties.Resources", typeof(Resources).Assembly);
            }
            return Resources.resourceMan;
        }

        internal static System.Globalization.CultureInfo GetResourceCulture()
        {
            return Resources.resourceCulture;
        }

        internal static void SetResourceCulture(System.Globalization.CultureInfo culture)
        {
            Resources.resourceCulture = culture;
        }

        internal static string GetFailureToCreateFolder()
        {
            return Resources.GetResourceManager().GetString("FAILURE_TO_CREATE_FOLDER", Resources.resourceCulture);
        }

        internal static string GetFailureToLoginHarukaLink()
        {
            return Resources.GetResourceManager().GetString("FAILURE_TO_LOGIN_HARUKA_LINK", Resources.resourceCulture);
        }

        internal static string GetFailureToLoginHyperBizBox()
        {
            return Resources.GetResourceManager().GetString("FAILURE_TO_LOGIN_HYPER_BIZ_BOX", Resources.resourceCulture);
        }

        internal static string GetFailureToLoginFacebook()
        {
            return Resources.GetResourceManager().GetString("FAILURE_TO_LOGIN_FACEBOOK", Resources.resourceCulture);
        }
    }
}
