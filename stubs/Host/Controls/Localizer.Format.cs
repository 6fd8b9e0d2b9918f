// Stand-in for the host application's localizer, continued: localised format strings.
using System.Globalization;

namespace Zenlelio.Micro
{
    public partial class Localizer
    {
        /// <summary>
        /// Formats the arguments with the localised format for the id, or the given default.
        /// </summary>
        public string GetStringFormat(string id, string defaultFormat, params object[] args)
        {
            return string.Format(CultureInfo.CurrentCulture, this.GetString(id, defaultFormat), args);
        }
    }
}
