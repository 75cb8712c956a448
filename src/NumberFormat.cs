namespace VALNEVIK.Huxley.RF.Extension.Export.Excel
{
	/// <summary>
	/// The kinds of number format that a detail column gets in Excel.
	/// </summary>
	public enum NumberFormat
	{
		General,
		Number,
		Currency,
		Percentage,
		ShortDate,
		Text
	}
}
