/*
 * Names the one-character codes for content groups: master, top downloads, featured, new,
 * redeemable, and five generic groups.
 */
using System;

namespace Portal.Core.Domain.Model
{
    public static class ContentGroupID
    {
        public const Char Master = 'M';
        public const Char TopDownloads = 'T';
        public const Char Feature = 'F';
        public const Char NewGames = 'N';        
        public const Char RedeemableGames = 'R';
        /// <summary>
        /// The generic groups use the digits '1' to '5' instead of letters.
        /// </summary>
        public const Char GenericGroup1 = '1';
        public const Char GenericGroup2 = '2';
        public const Char GenericGroup3 = '3';
        public const Char GenericGroup4 = '4';
        public const Char GenericGroup5 = '5';
    }
}
