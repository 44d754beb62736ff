/*
 * Describes a component type with its readable name, SKEY entries, connector count and parameter
 * lists, and an SKEY as a named entry. In both classes, setting Name also loads the matching
 * embedded bitmap into Icon.
 */
using System.Windows.Media.Imaging;

namespace SOLRONIX
{
    public class COMPONENT_TYPE
    {
        public string ReadableName { get; set; }

        private string _name;
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                // Each assignment to Name reloads Icon from IconLoader using the new name, so Icon
                // stays in step with Name.
                this.Icon = IconLoader.GetEmbeddedBitmap(_name);
            }
        }

        public List<SKEY> SKEYs { get; set; }
        public int ConnectorCount { get; set; }
        public List<ComponentTypeAttribute> MandatoryParameters { get; set; }
        public List<ComponentTypeAttribute> OptionalParameters { get; set; }
        public List<ComponentTypeAttribute> OptionalParameters_Message { get; set; }
        public List<ComponentTypeAttribute> OptionalParameters_Spec { get; set; }
        public List<ComponentTypeAttribute> ConnectionParameters { get; set; }
        public BitmapImage Icon { get; set; }
    }

    public class SKEY
    {
        private string _name;
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                // Same coupling as in COMPONENT_TYPE: setting Name replaces Icon with the embedded
                // bitmap for that name.
                this.Icon = IconLoader.GetEmbeddedBitmap(_name);
            }
        }
        public BitmapImage Icon { get; set; }
    }
}
