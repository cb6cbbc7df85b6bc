using Tuner.Common;

namespace Tuner.ViewModels
{
	/// <summary>
	/// Holds one program's name with its group and processor affinity masks. Each setter raises a
	/// change notification so that bound views refresh.
	/// </summary>
	public class AffinityMapWindowViewModel : ViewModelBase
	{
		private ulong _GroupAffinity;
		private string _Name;
		private ulong _Affinity;
		public string Name
		{
			get { return _Name; }
			set { _Name = value; OnPropertyChanged("Name"); }
		}
		public ulong GroupAffinity // allows We to tell the user what theirs is
		{
			get { return _GroupAffinity; }
			set { _GroupAffinity = value; OnPropertyChanged("GroupAffinity"); }
		}
		public ulong Affinity // allows We to tell the user what theirs is
		{
			get { return _Affinity; }
			set { _Affinity = value; OnPropertyChanged("Affinity"); }
		}

		public AffinityMapWindowViewModel(string name, ulong groupAffinity, ulong appAffinity)
		{
			Name = name; GroupAffinity = groupAffinity; Affinity = appAffinity;
		}
	}
}
