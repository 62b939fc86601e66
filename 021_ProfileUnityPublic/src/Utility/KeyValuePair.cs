using System;
using System.Xml.Serialization;

namespace ProfileUnity.Public.Utility
{
	/// <summary>
	/// Provides a structure skeleton for serializing key and value pairs.
	/// </summary>
	[Serializable]
	[XmlType(TypeName = "KeyValuePair")]
	public struct KeyValuePair<TKey, TValue>
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="key">Key of the KeyValuePair.</param>
		/// <param name="value">Value of the KeyValuePair.</param>
		public KeyValuePair(TKey key, TValue value)
		{
			// In a struct constructor every property must be assigned before it returns.
			Key = key;
			Value = value;
		}

		/// <summary>
		/// Gets or sets the key of the KeyValuePair.
		/// </summary>
		public TKey Key { get; set; }

		/// <summary>
		/// Gets or sets the value of the KeyValuePair.
		/// </summary>
		public TValue Value { get; set; }
	}
}
