namespace _123Helpers
{
	/// <summary>
	/// The answer to a modal dialog: the button that closed it and the text typed into it.
	/// </summary>
	public class ModalDialogResult
	{
		public ModalDialogResult(bool ok, string input1, string input2)
		{
			Ok = ok;
			Input1 = input1;
			Input2 = input2;
		}

		public bool Ok { get; }
		public string Input1 { get; }
		public string Input2 { get; }
	}
}
