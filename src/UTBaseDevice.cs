using System;
using System.Xml;
using System.Xml.Linq;

namespace DRAVALIN.Device
{
    /// <summary>
    /// Base of a device: holds its settings element and the start-up, parameter and setting hooks
    /// that a device overrides.
    /// </summary>
    public abstract class UTBaseDevice
    {
        // This device's settings element as the host holds it, an XmlElement or an XElement, with a
        // "SpecificAtt" child that carries the device's own attributes.
        protected object m_Element = null;

        /// <summary>
        /// The host hands in the device's settings element here.
        /// </summary>
        public virtual object Element
        {
            set { this.m_Element = value; }
        }

        public virtual bool Initiate()
        {
            return true;
        }

        public virtual void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A name no device knows gives false.
        /// </summary>
        public virtual bool GetParameter(string aParameter, ref Object aValue)
        {
            return false;
        }

        public virtual bool SetParameter(string aParameter, Object aValue)
        {
            return false;
        }

        public virtual iSetupForm GetSetupForm()
        {
            return null;
        }

        protected virtual bool LoadSpecificAttribute(XmlElement pXmlElement)
        {
            return false;
        }

        protected virtual bool UpdateSpecificAttribute(XmlElement pXmlElement)
        {
            return false;
        }

        protected virtual bool LoadSpecificAttribute(XElement pXElement)
        {
            return false;
        }

        protected virtual bool UpdateSpecificAttribute(XElement pXElement)
        {
            return false;
        }
    }
}
