/*
 * Pairs display Text with a stored Value. ToString returns Text, so controls that draw items
 * through ToString show the text.
 */
namespace BelteNo
{
    public class ListItem
    {
        private string _Value;
        public string Value
        {
            get { return _Value; }
            set { _Value = value; }
        }

        private string _Text;
        public string Text
        {
            get { return _Text; }
            set { _Text = value; }
        }
        
        public override string ToString()
        {
            return _Text;
        }
    }
}
