using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BelveNex.Plugins.Cryptography.Actions;
using BelveNex.Plugins.Cryptography.Binders.Cryptography;
using BelveNex.Plugins.Cryptography.Constructs;
using BelveNex.Plugins.Runtime;
using BelveNex.Resources.Plugins.Cryptography;
using BelveNex.Utilities.v10.Filter;

namespace BelveNex.Plugins.Cryptography.Runtime.Activities.Cryptography
{
	/// <summary>
	/// Abstract Class for Cryptography Activity Runtime
	/// </summary>
	public abstract class CryptographyRuntime : ActivityRuntime
	{
	  /// <summary>
	  /// Toggle an extended file attribute on or off.
	  /// <para />
	  /// This method is to be used when updating file attributes that may have inherited permissions on 
	  /// the target file/folder, basically if this file has an archive bit and we toggle read-only off and 
	  /// back on.
	  /// </summary>
	  /// <see cref="http://support.microsoft.com/?scid=kb%3Ben-us%3B326549&x=7&y=18#method1"/>
	  /// <param name="fileAttributes">one or more file attribute enum values to toggle.</param>
	  public void ToggleFileAttribute(string outputFileName, FileAttributes fileAttributes)
	  {
	  	// Clears the given attribute bits only when every one of them is already set; a partial
	  	// match leaves the file untouched, so the XOR can never switch a bit on.
	  	if ((File.GetAttributes(outputFileName) & fileAttributes) == fileAttributes)
		  File.SetAttributes(outputFileName, File.GetAttributes(outputFileName) ^ fileAttributes);
	  }

		/// <summary>
		/// This method would returns list of files according to filter specificaiton
		/// </summary>
		public List<string> GetFileList(string  inputPath, FileOptionsFilterBinder fileOptionsClass)
		{
			List<string> filesList = new List<string>();
			try
			{
				FilterConstruct filterConstruct = new FilterConstruct();
				filterConstruct.Source = inputPath;
				filterConstruct.MatchCase = fileOptionsClass.MatchCase;
				filterConstruct.ExcludeMask = fileOptionsClass.ExcludeMask;
				filterConstruct.RegularExpression = fileOptionsClass.ExcludeRegularExpression;
				filterConstruct.IsOlder = fileOptionsClass.HasIfOlderThan;
				if (filterConstruct.IsOlder)
				{
				  // Convert.ToDateTime parses with the current culture, so the date expression has
				  // to be in a format that culture accepts or a FormatException is raised.
				  filterConstruct.OlderDateTime = Convert.ToDateTime(fileOptionsClass.IfOlderThan.DateTimeExpression);
				}

				filterConstruct.IsNewer = fileOptionsClass.HasIfNewerThan;
				if (filterConstruct.IsNewer)
				{
				  filterConstruct.NewerDateTime = Convert.ToDateTime(fileOptionsClass.IfNewerThan.DateTimeExpression);
				}
				filterConstruct.SubFolder = fileOptionsClass.IncludeSubFolders;
				// Attribute states are copied only when an attribute filter string is present;
				// otherwise the construct keeps its own defaults and attributes do not narrow the
				// selection.
				if (!string.IsNullOrEmpty(fileOptionsClass.AttributesBinder.AttributeFilter))
				{
					filterConstruct.Readonly = (int)fileOptionsClass.AttributesBinder.ReadOnly;
					filterConstruct.Archive = (int)fileOptionsClass.AttributesBinder.Archive;
					filterConstruct.System = (int)fileOptionsClass.AttributesBinder.System;
					filterConstruct.Hidden = (int)fileOptionsClass.AttributesBinder.Hidden;
					filterConstruct.Compressed = (int)fileOptionsClass.AttributesBinder.Compression;
					filterConstruct.Encrypted = (int)fileOptionsClass.AttributesBinder.Encryption;
				}
				FileFilter fileFilter = new FileFilter();
				fileFilter.StopExecution = false;
				filesList = fileFilter.GetFileList(filterConstruct);
			}
			catch 
			{ 
				throw;
			}
			return filesList;
		}

		/// <summary>
		/// Based on file options we check for destination file properties and overrite if needed or log an exception.
		/// </summary>
		public void CheckFileOptions(FileOptionsFilterBinder fileOptionsClass, FileConstruct fileConstruct)
		{
			bool fileExists = File.Exists(fileConstruct.Destination);
			// Each failed rule sets Result to false and records the message, but processing goes
			// on, so a later rule can overwrite Error; the caller skips decryption whenever Result
			// ends up false.
			if (!fileOptionsClass.OverwriteIfExist)
			{
				if (fileExists)
				{
					fileConstruct.Result = false;
					fileConstruct.Error = string.Format(R.ErrorFileAlreadyExist_f, fileConstruct.Destination);
					this.Muffle(() => { throw new ActivityException(CryptographyErrors.ErrorFileAlreadyExist, fileConstruct.Error); });
				}
			}
			else
			{
				// With overwriting on and the "only at destination" option set, a missing
				// destination file counts as a failure rather than a fresh write.
				if (fileOptionsClass.OverwriteIfAtDestination)
				{
					if (!fileExists)
					{
						fileConstruct.Result = false;
						fileConstruct.Error = string.Format(R.ErrorFileNotExistAtDestination_f, fileConstruct.Destination);
						this.Muffle(() => { throw new ActivityException(CryptographyErrors.ErrorFileNotExistAtDestination, fileConstruct.Error); });
					}
				}

			if (fileExists)
			{
				if (fileOptionsClass.OverwriteNewer)
				{
					FileInfo existingFile = new FileInfo(fileConstruct.Destination);
					FileInfo sourceFile = new FileInfo(fileConstruct.Source);
					int compare = DateTime.Compare(sourceFile.LastWriteTime, existingFile.LastWriteTime);
					// A source equal in age to the destination counts as not newer, so equal
					// timestamps also block the overwrite.
					if (compare <= 0)
					{
						fileConstruct.Result = false;
						fileConstruct.Error = string.Format(R.ErrorFileNewerThanSource_f, fileConstruct.Destination);
						this.Muffle(() => { throw new ActivityException(CryptographyErrors.ErrorFileNewerThanSource, fileConstruct.Error); });
					}
				}

				// Read-only and hidden are cleared on the existing destination so the decryption
				// can write over it, unless a rule above kept it; they are not set back afterwards.
				if (fileConstruct.Result && fileOptionsClass.OverwriteReadOnly)
				{
					ToggleFileAttribute(fileConstruct.Destination, FileAttributes.ReadOnly);
				}

				if (fileConstruct.Result && fileOptionsClass.OverwriteHidden)
				{
					ToggleFileAttribute(fileConstruct.Destination, FileAttributes.Hidden);
				}
			  }

			}
		}

		/// <summary>
		/// This function generates output file name according to parameters specified
		/// </summary>
		/// <param name="InputFile">Input file name</param>
		/// <param name="OutputFile">Output file path specified</param>
		/// <param name="PreserveFolderStructure">Boolean flag to indicate if we need to maintaint root folder structure</param>
		public string GenerateOutputFileName(string InputPath, string InputFile, string OutputFile, bool PreserveFolderStructure)
		{
			string strFileName = string.Empty;
			try
			{
				string strOutputFolder = Path.GetDirectoryName(OutputFile);
				string strFileSearchPattern = Path.GetFileName(OutputFile);
				string strFileNameOnly = Path.GetFileNameWithoutExtension(OutputFile);
				string strFileExtension = Path.GetExtension(OutputFile);

				if (PreserveFolderStructure)
				{
					string strInputPath = InputPath;
					// Only the first entry of a '|' separated source list serves as the root; an
					// index of 0 is ignored, leaving the string whole.
					if (strInputPath.IndexOf('|') > 0)
						strInputPath = strInputPath.Substring(0, strInputPath.IndexOf('|'));

					string strReplacePath = Path.GetDirectoryName(strInputPath);
					string strIntermediatePath = Path.GetDirectoryName(InputFile);
					// Strips the source root from the file's folder, leaving the relative
					// subfolder. Example: root "C:\in", file "C:\in\a\b\x.pgp" gives "\a\b", so
					// output "D:\out" becomes "D:\out\a\b".
					strIntermediatePath = strIntermediatePath.Replace(strReplacePath, string.Empty);
					strOutputFolder += strIntermediatePath;
				}

				// The output folder, including any preserved subfolders, is created ahead of time
				// so the decryptor can write the file.
				if (!Directory.Exists(strOutputFolder))
				{
					Directory.CreateDirectory(strOutputFolder);
				}

				strFileName = strOutputFolder + "\\";
				if (strFileNameOnly.Equals("*"))
					strFileNameOnly = Path.GetFileNameWithoutExtension(InputFile);
				if (strFileExtension.Equals(".*"))
					strFileExtension = Path.GetExtension(InputFile);

				// An output path ending in a separator has no file part, so the input file name is
				// kept as is.
				if (strFileSearchPattern == string.Empty)
					strFileName += Path.GetFileName(InputFile);
				else
				{
					// A name without wildcards is used literally, which sends every input to the
					// same destination file.
					if (!strFileNameOnly.Contains("*") && !strFileNameOnly.Contains("?") &&
							!strFileExtension.Contains("*") && !strFileExtension.Contains("?"))
					{
						strFileName = strFileName + strFileNameOnly + strFileExtension;
					}
					else
					{
						string strGenFileName = ResolveFileName(strFileNameOnly + strFileExtension, Path.GetFileName(InputFile));
						strFileName += strGenFileName;
					}
				}
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}
			return strFileName;
		}

		/// <summary>
		/// This function resolves the source file name according to the expression specified
		/// </summary>
		/// <param name="fileMask">Output file name with wildcards</param>
		/// <param name="fileName">Input file name</param>
		public string ResolveFileName(string fileMask, string fileName)
		{
			StringBuilder outputFileName = new StringBuilder();
			try
			{
				// A pattern without an extension borrows the input file's extension, so "out?"
				// with "ab.txt" is treated as "out?.txt".
				if (!Path.HasExtension(fileMask))
				{
					fileMask += Path.GetExtension(fileName);
				}

				fileName = Path.GetFileNameWithoutExtension(fileName);
				bool printRestOfTheCharacters = true;
				int outputFilechrPosition = 0;
				for (int i = 0; i < fileMask.Length; i++)
				{
					// '?' copies the input character at the same index as the pattern; past the
					// end of the name it adds nothing, and after a '*' it is dropped.
					if (fileMask[i] == '?')
					{
						if (printRestOfTheCharacters && i < fileName.Length)
						{
							outputFileName.Insert(outputFilechrPosition, fileName[i].ToString());
							outputFilechrPosition++;
						}
					}
					else if (fileMask[i] == '*')
					{
						if (printRestOfTheCharacters && i < fileName.Length && !fileMask.EndsWith("*"))
						{
							// With text after the '*', the input tail is appended from the current
							// output position. Example: "x*.txt" on "abc.txt" gives "x" then "bc", i.e.
							// "xbc.txt".
							outputFileName.Append(fileName.Substring(outputFilechrPosition, fileName.Length - i));
							outputFilechrPosition += fileName.Length - i;
							printRestOfTheCharacters = false;
						}
						else
						{
							outputFileName.Append(fileName);
							outputFilechrPosition += fileName.Length;
							printRestOfTheCharacters = false;
						}
					}
					else
					{
						// Literal characters are inserted at the tracked position.
						outputFileName.Insert(outputFilechrPosition, fileMask[i].ToString());
						outputFilechrPosition++;
					}
				}
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}
			return outputFileName.ToString();
		}
	}
}
