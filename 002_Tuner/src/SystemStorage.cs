/*
 * Plain data holder for one storage device's type, model and size, with a read-only display string
 * built from a localized format.
 */
using System;
using System.Management;
using System.Diagnostics.Eventing.Reader;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Diagnostics.Tracing;
using System.Xml.Serialization;
using TunerHelper;
using System.Windows.Controls;
using System.Diagnostics.Contracts;
using System.Drawing;
using static System.Net.Mime.MediaTypeNames;

namespace Tuner
{
    public class SystemStorage 
    {
        public string  Type { get; set; }
        public string  Model { get; set; }
        public int     Size { get; set; }
        /// <summary>
        /// Size fills placeholder {0} and Type fills {1} of the StorageString resource; Model is
        /// not part of this string.
        /// </summary>
        public string  Stor_String { get =>
                String.Format(Tuner.Properties.Resources.StorageString, Size, Type);
        }
    }
}
