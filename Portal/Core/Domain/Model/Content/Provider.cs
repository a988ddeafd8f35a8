/*
 * Describes a content provider by its ID and name, and is marked obsolete.
 */
using System;
using System.ComponentModel;

namespace Portal.Core.Domain.Model.Content
{
    [Obsolete("Please consider using EightElements.Data.Ping.PingEntities.Provider instead.")]
    public class Provider
    {
        /// <summary>
        /// DefaultValue only tells designers and serializers the default; a new Provider still
        /// starts with ID 0 and a null Name.
        /// </summary>
        [DefaultValue(-1)]
        public int ID { get; set; }
        [DefaultValue("Unknown")]
        public string Name { get; set; }
    }
}
