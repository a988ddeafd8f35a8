/*
 * Upper-case codes for the web and WAP kinds of site.
 */
using System;

namespace Portal.Core.Domain.Model
{
    public static class SiteType
    {
        public const String Web = "WEB";
        public const String Wap = "WAP";
    }
}
