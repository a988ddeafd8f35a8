/*
 * Describes a wallpaper as content plus a description, and is marked obsolete.
 */
using System;

namespace Portal.Core.Domain.Model.Content
{
    [Obsolete("Please consider using EightElements.Data.Ping.PingEntities.ContentWallpaper instead.")]
    public class Wallpaper : ContentBase
    {
        public string Description { get; set; }
    }
}
