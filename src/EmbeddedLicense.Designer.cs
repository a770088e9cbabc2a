internal class EmbeddedLicense : System.ComponentModel.License
{
	private string _key;

	private int _quantity;

	private string _name;

	public override string LicenseKey => _key;

	public string LicenseName => _name;

	public int SeatCount => _quantity;

	public EmbeddedLicense(string key, int quantity, string name)
	{
		_key = key;
		_quantity = quantity;
		_name = name;
	}

	public override void Dispose()
	{
	}
}
