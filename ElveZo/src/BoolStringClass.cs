/*
 * Pairs a piece of text with a selection flag and raises PropertyChanged when the flag is set, so
 * views bound to it see selection changes; TheText changes without any notification.
 */
using ElveZo.Configuration;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using PointLightClass = System.Windows.Media.Media3D.PointLight;

namespace ElveZo
{
	public class BoolStringClass : INotifyPropertyChanged
	{
		private bool _fIsSelected;

		public string TheText { get; set; }

		public bool IsSelected
		{
			get { return _fIsSelected; }
			set
			{
				_fIsSelected = value;
				// Raised on every set, even when the new value equals the old one.
				OnPropertyChanged("IsSelected");
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged(string strPropertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(strPropertyName));
			}
		}
	}
}
