/// <summary>
/// Holds the relative paths of the application data file and the configuration file.
/// </summary>
public class FileNames
{
	public const string AppData = ".\\Application\\Data\\Application.txt";
	public const string ConfData = ".\\config.txt";

}
