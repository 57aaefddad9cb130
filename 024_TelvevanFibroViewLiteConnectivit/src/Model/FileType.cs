namespace Telvevan.FibroViewLite.Connectivity.Model
{
	//============================== FileType enum ======================================
	/// <summary>
	/// OutBound Type
	/// </summary>
	public enum FileType
	{
		/// <summary>
		/// Send file 
		/// </summary>
		ExamReport,
		/// <summary>
		/// Text is the second value after ExamReport; order sets the stored numbers.
		/// </summary>
		Text,
		/// <summary>
		/// The base64 file in the message's REPORT field (or what ExtractFileExpression renders).
		/// </summary>
		AttachmentData
	}
}
