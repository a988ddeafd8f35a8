/*
 * Describes a handset's model, brand, operating system, screen size and touch support, and is
 * marked obsolete.
 */
using System;
using System.ComponentModel;

namespace Portal.Core.Domain.Model.Handsets
{
    [Obsolete("Please consider using EightElements.Data.Ping.PingEntities.Handset instead.")]
    public class Handset
    {
        /// <summary>
        /// Brand and OperatingSystem start as placeholders with ID -1 and name "Unknown", so they
        /// are not null on a new Handset.
        /// </summary>
        public Handset()
        {
            this.Brand = new EightElements.Data.Ping.HandsetBrand { ID = -1, Name = "Unknown" };
            this.OperatingSystem = new OS { ID = -1, Name = "Unknown" };
        }

        /// <summary>
        /// These DefaultValue attributes set no values: a new Handset starts with ID 0, a null
        /// Model and a 0 by 0 screen.
        /// </summary>
        [DefaultValue(-1)]
        public int ID { get; set; }

        [DefaultValue("Unknown")]
        public string Model { get; set; }

        public EightElements.Data.Ping.HandsetBrand Brand { get; set; }

        public OS OperatingSystem { get; set; }

        /// <summary>
        /// Ties the listed defaults to DefaultValues, so a change there also changes these
        /// attributes.
        /// </summary>
        [DefaultValue(DefaultValues.ScreenWidth)]
        public int ScreenWidth { get; set; }

        [DefaultValue(DefaultValues.ScreenHeight)]
        public int ScreenHeight { get; set; }

        public bool IsTouchScreen { get; set; }
    }
}
