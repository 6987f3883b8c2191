namespace Epic.OnlineServices;

public enum AttributeType
{
	/// <summary>
	/// Attribute data is a <see cref="T:System.Boolean" />
	/// </summary>
	Boolean,
	/// <summary>
	/// Attribute data is a <see cref="T:System.Int64" />
	/// </summary>
	Int64,
	/// <summary>
	/// Attribute data is a <see cref="T:System.Double" />
	/// </summary>
	Double,
	/// <summary>
	/// Attribute data is a <see cref="T:System.String" />
	/// </summary>
	String
}
