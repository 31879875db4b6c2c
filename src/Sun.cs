/*
 * Holds sun settings: a date, time zone and place from which GetSunAngles computes the sun's
 * position, a flag and a pair of angles for giving the position directly, cloudiness and a north
 * offset. Every setter changes its value only when the object lock is obtained, then marks the sun
 * dirty. Azimuth and Altitude are kept in radians in memory and written in degrees, and Read
 * converts them back. CreateFromString and WriteToString wrap the XML round trip in strings and
 * return null on any exception.
 */
using System;
using System.Globalization;
using System.Text;
using System.Xml;

namespace MivoVo
{
    /// <summary>
    /// based on Incremental Edit sun object.
    /// </summary>
    public class Sun : SceneObject
    {
        float m_Cloudiness;
        DateTime m_Date;
        float m_Latitude;
        float m_Longitude;
        float m_TimeZone;
        bool m_DaylightSavingTime;
        float m_North;
        bool m_SpecifyAnglesDirectly;
        float m_Azimuth;
        float m_Altitude;
        public Sun(Scene s) : base(s)
        {
            // Defaults go through the setters, so a new sun starts marked dirty. North, Azimuth
            // and Altitude stay at zero, and SpecifyAnglesDirectly stays false.
            Date = new DateTime(2000, 6, 20, 8, 0, 0);
            Cloudiness = 0;
            Latitude = 47.6097f;
            Longitude = -122.3331f;
            TimeZone = -8;
            DaylightSavingTime = true;
        }
        public float Cloudiness
        {
            get
            {
                return m_Cloudiness;
            }
            set
            {
                // A failed lock drops the new value without notice; the same holds for every
                // setter below.
                if (TryLockObject(10, 1) > 0)
                {
                    m_Cloudiness = value;
                    SetDirty(WhatBits.Sun);
                    UnlockObject();
                }
            }
        }
        public DateTime Date
        {
            get
            {
                return m_Date;
            }
            set
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_Date = value;
                    SetDirty(WhatBits.Sun);
                    UnlockObject();
                }
            }
        }
        public float Latitude
        {
            get
            {
                return m_Latitude;
            }
            set
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_Latitude = value;
                    SetDirty(WhatBits.Sun);
                    UnlockObject();
                }
            }
        }
        public float Longitude
        {
            get
            {
                return m_Longitude;
            }
            set
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_Longitude = value;
                    SetDirty(WhatBits.Sun);
                    UnlockObject();
                }
            }
        }
        public float TimeZone
        {
            get
            {
                return m_TimeZone;
            }
            set
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_TimeZone = value;
                    SetDirty(WhatBits.Sun);
                    UnlockObject();
                }
            }
        }
        public bool DaylightSavingTime
        {
            get
            {
                return m_DaylightSavingTime;
            }
            set
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_DaylightSavingTime = value;
                    SetDirty(WhatBits.Sun);
                    UnlockObject();
                }
            }
        }
        public float North
        {
            get
            {
                return m_North;
            }
            set
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_North = value;
                    SetDirty(WhatBits.Sun);
                    UnlockObject();
                }
            }
        }
        public bool SpecifyAnglesDirectly
        {
            get
            {
                return m_SpecifyAnglesDirectly;
            }
            set
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_SpecifyAnglesDirectly = value;
                    SetDirty(WhatBits.Sun);
                    UnlockObject();
                }
            }
        }
        public float Azimuth
        {
            get
            {
                return m_Azimuth;
            }
            set
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_Azimuth = value;
                    SetDirty(WhatBits.Sun);
                    UnlockObject();
                }
            }
        }
        public float Altitude
        {
            get
            {
                return m_Altitude;
            }
            set
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_Altitude = value;
                    SetDirty(WhatBits.Sun);
                    UnlockObject();
                }
            }
        }
        public override int Read(XmlNode n)
        {
            base.Read(n);
            XmlNode m = n.SelectSingleNode("Date");
            // The date is parsed with en-US rules to match the en-US text written by Write, so
            // files load the same whatever the machine's culture.
            CultureInfo ci = new CultureInfo("en-US");
            if (m != null)
            {
                Date = Convert.ToDateTime(m.InnerText, ci);
            }
            // These fields are read in place, bypassing the lock and the dirty mark, while Date,
            // North, Azimuth and Altitude go through their setters.
            ReadElement(n, "Longitude", ref m_Longitude);
            ReadElement(n, "Latitude", ref m_Latitude);
            ReadElement(n, "TimeZone", ref m_TimeZone);
            ReadElement(n, "DaylightSavingTime", ref m_DaylightSavingTime);
            ReadElement(n, "Cloudiness", ref m_Cloudiness);
            m = n.SelectSingleNode("North");
            if (m != null)
            {
                North = XmlConvert.ToSingle(m.InnerText);
            }
            ReadElement(n, "SpecifyAnglesDirectly", ref m_SpecifyAnglesDirectly);
            m = n.SelectSingleNode("Azimuth");
            if (m != null)
            {
                // The file stores degrees. For example, 30 becomes about 0.5236 radians here and
                // is written back as 30.
                Azimuth = XmlConvert.ToSingle(m.InnerText) * (float)Math.PI / 180;
            }
            m = n.SelectSingleNode("Altitude");
            if (m != null)
            {
                Altitude = XmlConvert.ToSingle(m.InnerText) * (float)Math.PI / 180;
            }
            return 1;
        }
        public override int Write(XmlWriter w)
        {
            base.Write(w);
            w.WriteStartElement("Sun");
            CultureInfo ci = new CultureInfo("en-US");
            w.WriteElementString("Date", Date.ToString(ci));
            w.WriteElementString("Longitude", XmlConvert.ToString(Longitude));
            w.WriteElementString("Latitude", XmlConvert.ToString(Latitude));
            w.WriteElementString("TimeZone", XmlConvert.ToString(TimeZone));
            w.WriteElementString("DaylightSavingTime", DaylightSavingTime.ToString());
            w.WriteElementString("North", XmlConvert.ToString(North));
            w.WriteElementString("SpecifyAnglesDirectly", SpecifyAnglesDirectly.ToString());
            w.WriteElementString("Azimuth", XmlConvert.ToString(Azimuth * 180 / (float)Math.PI));
            w.WriteElementString("Altitude", XmlConvert.ToString(Altitude * 180 / (float)Math.PI));
            w.WriteElementString("Cloudiness", XmlConvert.ToString(Cloudiness));
            w.WriteEndElement();
            return 1;
        }
        public static Sun CreateFromString(string s, Scene sc)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(s);
                XmlNode m = doc.SelectSingleNode("Sun");
                Sun sun = new Sun(sc);
                sun.Read(m);
                return sun;
            }
            catch
            {
                return null;
            }
        }
        public string WriteToString()
        {
            try
            {
                StringBuilder s = new StringBuilder();
                using (System.Xml.XmlWriter w = System.Xml.XmlWriter.Create(s))
                {
                    this.Write(w);
                }
                return s.ToString();
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Only sets the default bits to Sun.
        /// </summary>
        public override void SetDirty(WhatBits b = WhatBits.Sun, bool ChangedOnly = false)
        {
            base.SetDirty(b, ChangedOnly);
        }
        /// <summary>
        /// Works out the sun's altitude and azimuth in radians from Date, Longitude, Latitude,
        /// TimeZone and DaylightSavingTime. It ignores North, SpecifyAnglesDirectly and the stored
        /// angles.
        /// </summary>
        public void GetSunAngles(out float az, out float alt)
        {
            // Day 366 of a leap year is capped at 365, so the year fraction stays at most 1. The
            // default 20 June 2000 is day 172, giving about 0.4712.
            double sunRelativeAngle = Math.Min(365, Date.DayOfYear) / 365d;
            // A shift in minutes made of a one-year and a half-year sine term; for day 172 it
            // comes to about -2.21 minutes.
            double minuteShift = -7.655 * Math.Sin(2 * Math.PI * sunRelativeAngle) + 9.873 * Math.Sin(4 * Math.PI * sunRelativeAngle + 3.588);
            // Daylight saving moves clock time back one hour, wrapping hour 0 to 23. The default
            // 08:00 with daylight saving gives 7 × 60 = 420 minutes.
            double minuteOfDay = (DaylightSavingTime ? (Date.Hour > 0 ? Date.Hour - 1 : 23) : Date.Hour) * 60d + Date.Minute;
            // pi/12 radians per hour, that is 15 degrees, turns the zone offset into the longitude
            // of the zone's central meridian.
            double timeShiftRad = TimeZone * 0.2617993;
            double longRad = Longitude * Math.PI / 180d;
            double latRad = Latitude * Math.PI / 180d;

            // 229.18 minutes per radian is 4 minutes per degree. With the defaults the longitude
            // lies 0.0407 rad west of the zone meridian, about -9.33 minutes, so with the shift
            // this is about -11.54.
            double centerTimeShift = 229.18310546875 * (longRad - timeShiftRad) + minuteShift;
            // Local solar time in hours; the defaults give (420 - 11.54) / 60 ≈ 6.81.
            double solarTime = (minuteOfDay + centerTimeShift) / 60d;

            // Hour angle in radians, zero at solar noon and changing by pi/12 per hour; 6.81 gives
            // about -1.359.
            double correctionTerm = Math.PI * (solarTime - 12d) / 12d;
            double cosCorrectionTerm = Math.Cos(correctionTerm);
            // delta serves as the solar declination, a yearly sine centred on day 81.
            double delta = 0.4093 * Math.Sin(2 * Math.PI * (Date.DayOfYear - 81) / 368d);
            double cosDelta = Math.Cos(delta);
            double sinDelta = Math.Sin(delta);
            double cosLat = Math.Cos(latRad);
            double sinLat = Math.Sin(latRad);
            // Standard altitude relation: sin(alt) = sin(lat)sin(delta) +
            // cos(lat)cos(delta)cos(hour angle).
            alt = (float)Math.Asin(sinLat * sinDelta + cosLat * cosDelta * cosCorrectionTerm);
            // Divides by cos(alt), which reaches zero when the sun is straight overhead. alt is
            // rounded to float, so the quotient is kept within [-1, 1] for Acos.
            az = (float)Math.Acos(Math.Max(-1d, Math.Min(1d, (cosDelta * cosCorrectionTerm * sinLat - sinDelta * cosLat) / Math.Cos(alt))));
            // Acos gives only 0 to pi, so the sign marks the side of solar noon. Hour angles
            // between -pi and 0, before noon, and those past pi make the azimuth negative; the
            // default -1.359 is negated.
            if ((correctionTerm < 0 && correctionTerm > -Math.PI) || (correctionTerm > Math.PI))
            {
                az = -az;
            }
        }
    }
}
