using System;

namespace ProfileUnity.Public.Entities {
	/*
	*
	* IndexedProperty class which can be use to implement indexers at the class level
	*
	*/
	public class IndexedProperty<TIndex, TValue> {
		/// <summary>
		/// The getter delegate runs on every read, so nothing is cached and each read sees the
		/// current backing state.
		/// </summary>
		private readonly Func<TIndex, TValue> _getFunc;
		private readonly Action<TIndex, TValue> _setAction;

		/// <summary>
		/// Neither delegate is checked for null, so a missing one fails only when that accessor is
		/// used.
		/// </summary>
		public IndexedProperty(Func<TIndex, TValue> getFunc, Action<TIndex, TValue> setAction) {
			_getFunc = getFunc;
			_setAction = setAction;
		}

		public TValue this[TIndex i] {
			get { return _getFunc(i); }
			set { _setAction(i, value); }
		}
	}

}
