using System;
using System.Collections.Generic;
using DaltaDor.Bootstrapper.Models;

namespace DaltaDor.Bootstrapper.Extensions
{
    public static class BsOptionsExtensions
    {
        /// <summary>
        /// Writes the options as the switches that ProgramHelper.ReadCommandLine parses back, to hand
        /// them on to a child installer. Company and groups identifiers go only to "ag" and "qs".
        /// </summary>
        public static string ToArgsString(this BsOptions options, string productCode, bool autoStart)
        {
            var args = new List<string>();
            if (productCode == "ag" || productCode == "qs")
            {
                if (options.CompanyId != null && options.CompanyId != Guid.Empty)
                {
                    args.Add("CID=" + options.CompanyId);
                }
                if (!string.IsNullOrWhiteSpace(options.GroupsIds))
                {
                    args.Add("GID=" + options.GroupsIds);
                }
            }
            if (options.AccessId > 0)
            {
                args.Add("accessid=" + options.AccessId);
            }
            if (options.IsElevating)
            {
                args.Add("/e");
            }
            if (options.OpenAfterInstall)
            {
                args.Add("/open");
            }
            if (autoStart)
            {
                args.Add("/autostart");
            }
            return string.Join(" ", args);
        }
    }
}
