namespace Flashback.ThriftServer {
	/// <summary>
	/// Pixel is the zero value, so it is the default.
	/// </summary>
	public enum MeasurementUnit {
		Pixel,
		Percent
	}
}
