// Stand-in (stubs/) for the platform's common library: collections, helpers, settings, the
// business transaction context and the e-mail CSS helper, with only the members the agent calls.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Fenlalio.CommonLibrary.Collections
{
    public class CustomList<T> : List<T>
    {
    }

    public class EntityList<T> : List<T>
    {
    }

    /// <summary>A list of entity ids handed to a service.</summary>
    public class EntityIdListDataRecord : List<long>
    {
    }
}

namespace Fenlalio.CommonLibrary.Helpers
{
    public static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }
    }

    public class LogHelper
    {
        public static readonly LogHelper Instance = new LogHelper();

        public void Warn(string message)
        {
            Console.Error.WriteLine("WARN " + message);
        }
    }
}

namespace Fenlalio.CommonLibrary.Common
{
    public static class CommonSettings
    {
        public static string PortalCode
        {
            get { return ConfigurationManager.AppSettings["PortalCode"]; }
        }

        public static string SystemCompanyCode
        {
            get { return ConfigurationManager.AppSettings["SystemCompanyCode"]; }
        }

        public static string SystemUserCode
        {
            get { return ConfigurationManager.AppSettings["SystemUserCode"]; }
        }

        public static string OpportunitySystemCompanyCode
        {
            get { return ConfigurationManager.AppSettings["OpportunitySystemCompanyCode"]; }
        }
    }
}

namespace Fenlalio.CommonLibrary.BusinessTransactions
{
    public class BusinessTransaction
    {
        public static BusinessTransaction CurrentContext
        {
            get { return new BusinessTransaction(); }
        }

        /// <summary>The language of the current UI culture.</summary>
        public string GetLanguageCode()
        {
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        }
    }
}

namespace Fenlalio.CommonLibrary.MvcLib.Helpers
{
    using Fenlalio.CommonLibrary.Collections;

    public static class EmailCssHelper
    {
        /// <summary>Inlines the rules of the given stylesheets, in order, into the HTML.</summary>
        public static void ReplaceCssOnContent(CustomList<string> cssFiles, ref string html)
        {
            var css = string.Join(Environment.NewLine, cssFiles.Select(File.ReadAllText));
            html = PreMailer.Net.PreMailer.MoveCssInline(html, css: css).Html;
        }
    }
}
