/*
 * Holds a fixed record of one webcam: a moniker string, a display name and an index. The internal
 * constructor sets all three once through private setters. Code outside the assembly can read
 * these values but cannot create a Device or change its values.
 */
using System;

namespace telmeren.Hardware.Webcam
{
    public class Device
    {
        internal Device(string MonikerString, string Name, int Index)
        {
            Set_MonikerString(MonikerString);

            Set_Name(Name);

            Set_Index(Index);
        }

        public string MonikerString
        {
            get
            {
                return m_MonikerString;
            }
        }
        void Set_MonikerString(string value)
        {
            m_MonikerString = value;
        }

        public string Name
        {
            get
            {
                return m_Name;
            }
        }
        void Set_Name(string value)
        {
            m_Name = value;
        }

        public int Index
        {
            get
            {
                return m_Index;
            }
        }
        void Set_Index(int value)
        {
            m_Index = value;
        }

        private string m_MonikerString;
        private string m_Name;
        private int m_Index;
    }
}
