/*
 * Carries a widget name and an X/Y position for widget events, given either as floats or as
 * strings to parse.
 */
namespace BelteNo.Plugins.Interfaces {
	public class WidgetEventArgs : System.EventArgs {
		private string _Name;
		public string Name {
			get {
				return _Name;
			}
			set { 
				_Name = value;
			}
		}
		private float _x;
		public float X {
			get {
				return _x;
			}
			set {
				_x = value;
			}
		}
		private float _y;
		public float Y {
			get {
				return _y;
			}
			set {
				_y = value;
			}
		}
	
		public WidgetEventArgs(string n, float x, float y){
			_x = x; _y=y; _Name = n;
		}
		public WidgetEventArgs(string n, string x, string y){
			// The invariant culture makes "12.5" parse as 12.5 under any machine locale, and text
			// that isn't a number makes float.Parse throw.
			_x = float.Parse(x, System.Globalization.CultureInfo.InvariantCulture); 
			_y=float.Parse(y, System.Globalization.CultureInfo.InvariantCulture);
			_Name=n;
		}
	}
}
