namespace SharedGUIResources.Viewmodels
{
    /// <summary>
    /// One line of an input data file, split into its columns.
    /// </summary>
    public class InputFileLineVM
    {
        public string[] Columns { get; set; }
    }
}
