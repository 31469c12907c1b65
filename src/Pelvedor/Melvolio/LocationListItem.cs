/*
 * Shows a location and its time as a list row. Row1 is the location text and Row2 the time; Row2
 * is left empty when displayTime was false, so the base Paint skips that row.
 */
using System;

namespace Pelvedor.Melvolio
{
    public class LocationListItem : CustomListItem
    {
        string _location;
        DateTime _when;


        bool _displayTime;
        public LocationListItem(string location, DateTime when, bool displayTime)
        {
            _location = location;
            _when = when;
            _displayTime = displayTime;
        }

        /// <summary>
        /// Setting Location also changes Row1, since Row1 reads the same field.
        /// </summary>
        public string Location
        {
            get { return _location; }
            set { _location = value; }
        }
        public DateTime When
        {
            get { return _when; }
            set { _when = value; }
        }

        public override string Row1
        {
            get { return _location; }
        }

        public override string Row2
        {
            get
            {
                if (_displayTime)
                    return _when.ToString();
                return "";
            }
        }

        /// <summary>
        /// Date always reports When, whether or not the time is displayed.
        /// </summary>
        public override DateTime Date
        {
            get { return _when; }
        }
    }
}
