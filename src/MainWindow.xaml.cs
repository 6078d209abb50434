/*
 * Imports a licence file into the machine's settings. The licence text is Base64-decoded and
 * Rijndael-CBC-decrypted with a fixed derived key. The result is Base64-decoded again and
 * deserialized into a string dictionary holding Name, Expiry and Other. A file path reaches
 * UseLicenceCode either from the first command-line argument at startup or from the browse button.
 * ValidateLicence grades the file as -1 invalid, 0 expired or 1 valid. A valid licence is shown as
 * agreement text, and only on acceptance is it written to the local-machine registry and the
 * preferences file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using ImportLicence.My;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;

namespace ImportLicence
{
  public partial class MainWindow : Window
  {
    public MainWindow()
    {
      this.InitializeComponent();
      // Startup import runs only when the first argument names an existing file; otherwise the
      // window stays open for the browse path.
      if (Environment.GetCommandLineArgs().Count<string>() <= 1 || !File.Exists(Environment.GetCommandLineArgs().ElementAt<string>(1)))
        return;
      // Codes come from UseLicenceCode: -2 means declined, -1 invalid and 0 expired; anything
      // above zero falls to the success message.
      switch (this.UseLicenceCode(Environment.GetCommandLineArgs().ElementAt<string>(1)))
      {
        case -2:
          MessageBox.Show("This licence has not been imported as it was not accepted. Visit us at http://licences.example to get a licence.", "Warning");
          break;
        case -1:
          MessageBox.Show("Imported Licence File is INVALID. Current Licence has not been effected.", "Warning");
          break;
        case 0:
          MessageBox.Show("Imported Licence File is EXPIRED. Current Licence has not been effected.", "Warning");
          break;
        default:
          MessageBox.Show("Licence Imported", "Success");
          break;
      }
      // A command-line import always closes the window once its message box is dismissed.
      this.Close();
    }

    public void UpdateLastOpenedDate()
    {
      try
      {
        // Builds two key=value lines, the current date as yyyy-MM-dd and the assembly version read
        // through Application.Info.
        string text = "LastOpenedDate=" + DateTime.Today.ToString("yyyy-MM-dd") + Environment.NewLine + "LastOpenedVersion=" + MyWpfExtension.Application.Info.Version.ToString();
        // File.WriteAllText does not create folders, so the folder under roaming AppData is made
        // first.
        if (!Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\SportsVoteCount"))
          Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\SportsVoteCount");
        File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\SportsVoteCount\\pref.config", text);
      }
      catch (Exception ex)
      {
        ProjectData.SetProjectError(ex);
        MessageBox.Show(ex.Message);
        ProjectData.ClearProjectError();
      }
    }

    public int ValidateLicence(string LicenceCode)
    {
      // Starts at -1 (invalid) and stays there unless exactly three entries were recovered.
      int num1 = -1;
      Dictionary<string, string> licenceDetails = this.GetLicenceDetails(LicenceCode);
      if (licenceDetails.Count == 3)
      {
        num1 = 0;
        // DateDiff counts day boundaries from expiry to now, so a licence expiring today gives 0
        // and is valid (1), while one that expired yesterday gives 1 and stays 0 (expired).
        if (DateAndTime.DateDiff(DateInterval.Day, DateTime.Parse(licenceDetails["Expiry"]), DateAndTime.Now, FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1) <= 0L)
          num1 = 1;
      }
      return num1;
    }

    public Dictionary<string, string> GetLicenceDetails(string LicenceCode)
    {
      // Any failure yields an empty dictionary, which ValidateLicence reports as invalid.
      Dictionary<string, string> source = new Dictionary<string, string>();
      if (!string.IsNullOrEmpty(LicenceCode))
      {
        // The first character selects the format; only "0" is understood, and the rest of the
        // string is the encrypted payload.
        if (Operators.CompareString(LicenceCode.Substring(0, 1), "0", false) == 0)
        {
          try
          {
            source = this.DeserializeLicenceCode(LicenceCode.Substring(1));
            // Expiry is stored as a DateTime.ToBinary long and is rewritten as a culture-dependent
            // short date string, which DateTime.Parse then reads back; a missing key throws and
            // lands in the catch.
            source["Expiry"] = DateTime.FromBinary(Conversions.ToLong(source["Expiry"])).ToShortDateString();
            // Uses non-short-circuiting |, so every check is evaluated; a wrong entry count or an
            // empty Name discards everything.
            if (source.Count != 3 | string.IsNullOrEmpty(source["Name"]) | !Information.IsDate((object) DateTime.Parse(source["Expiry"])))
              source = new Dictionary<string, string>();
          }
          catch (Exception ex)
          {
            ProjectData.SetProjectError(ex);
            source = new Dictionary<string, string>();
            ProjectData.ClearProjectError();
          }
        }
        else
        {
          // Any other format marker shows this message and returns the empty dictionary.
          MessageBox.Show("This licence is invalid or requires a newer version of SportsVoteCount. Update the software and try again." + Environment.NewLine + "Please contact us if this error persists.", "Error");
        }
      }
      return source;
    }

    private Dictionary<string, string> DeserializeLicenceCode(string LicenceCode)
    {
      // Decrypt returns Base64 text whose bytes are a BinaryFormatter stream, and the binder
      // limits which types it may create.
      return (Dictionary<string, string>) new BinaryFormatter() { Binder = new LicenceSerializationBinder() }.Deserialize(new MemoryStream(Convert.FromBase64String(this.Decrypt(LicenceCode))));
    }

    private sealed class LicenceSerializationBinder : SerializationBinder
    {
      /// <summary>
      /// Accepts only core-library types that a Dictionary&lt;string,string&gt; graph needs (the
      /// dictionary, its pairs, arrays of pairs, strings and string comparers); any other type
      /// throws, and GetLicenceDetails catches it.
      /// </summary>
      public override Type BindToType(string assemblyName, string typeName)
      {
        Type type = Type.GetType(typeName + ", " + assemblyName, false);
        if (type != null && type.Assembly == typeof(string).Assembly && (type == typeof(Dictionary<string, string>) || type == typeof(KeyValuePair<string, string>) || type == typeof(KeyValuePair<string, string>[]) || type == typeof(string) || typeof(IEqualityComparer<string>).IsAssignableFrom(type)))
          return type;
        throw new SerializationException("Unexpected type in licence data.");
      }
    }

    public string Decrypt(string cipherText)
    {
      byte[] buffer = Convert.FromBase64String(cipherText);
      PasswordDeriveBytes passwordDeriveBytes = new PasswordDeriveBytes("<PASSPHRASE>", Encoding.ASCII.GetBytes("salt"), "SHA1", 2);
      byte[] bytes1 = Encoding.ASCII.GetBytes("@1B2c3D4e5F6g7H8");
      int keySize = 256;
      // A 256-bit key needs 32 bytes, taken from the password derivation.
      byte[] bytes2 = passwordDeriveBytes.GetBytes(keySize / 8);
      RijndaelManaged rijndaelManaged = new RijndaelManaged();
      rijndaelManaged.Mode = CipherMode.CBC;
      ICryptoTransform decryptor = rijndaelManaged.CreateDecryptor(bytes2, bytes1);
      MemoryStream memoryStream = new MemoryStream(buffer);
      CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
      // Plaintext is never longer than its ciphertext, so a buffer of the input length is enough;
      // count holds the bytes actually produced after padding is removed.
      byte[] numArray = new byte[buffer.Length];
      int count = cryptoStream.Read(numArray, 0, numArray.Length);
      memoryStream.Close();
      cryptoStream.Close();
      return Encoding.UTF8.GetString(numArray, 0, count);
    }

    private int UseLicenceCode(object LicenceFile)
    {
      int licenceCode = -1;
      if (File.Exists(Conversions.ToString(LicenceFile)))
      {
        string licenceFile = File.ReadAllText(Conversions.ToString(LicenceFile));
        // Validates first, then parses a second time below to read the details for the agreement
        // text.
        licenceCode = this.ValidateLicence(licenceFile);
        if (licenceCode > 0)
        {
          string text = "";
          Dictionary<string, string> licenceDetails = this.GetLicenceDetails(licenceFile);
          // Other is matched by substring, and Trial is tested before League, so a value
          // containing both gets the trial wording.
          if (licenceDetails["Other"].Contains("Trial"))
            text = "This trial licence can only be used for testing and demonstration purposes and not after " + licenceDetails["Expiry"] + ". Do you accept this licence?";
          else if (licenceDetails["Other"].Contains("League"))
            text = "This licence may be used for any purposes directly relating to the licencee '" + licenceDetails["Name"] + "'. This licence can only be used at league level and not for individual clubs. It can not be used after " + licenceDetails["Expiry"] + ". Do you accept this licence?";
          else
            text = "This licence may be used for any purposes directly relating to the licencee '" + licenceDetails["Name"] + "' and not after " + licenceDetails["Expiry"] + ". Do you accept this licence?";
          // Nothing is written unless the user answers Yes.
          if (MessageBox.Show(text, "Licence Agreement", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
          {
            try
            {
              // Creates the subkey if it is absent; writing under the local-machine hive needs
              // administrator rights, and a failure lands in the catch below.
              Registry.LocalMachine.OpenSubKey("SOFTWARE", RegistryKeyPermissionCheck.ReadWriteSubTree).CreateSubKey("SportsVoteCount");
              RegistryKey subKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\SportsVoteCount", RegistryKeyPermissionCheck.ReadWriteSubTree);
              subKey.SetValue("ImportDate", DateTime.Today.ToString("yyyy-MM-dd"));
              // Stores the full encrypted licence text, not the decoded details.
              subKey.SetValue("Serial", licenceFile);
              subKey.Close();
              this.UpdateLastOpenedDate();
              this.TextBlockLicenceStatus.Text = "Licence Validated and Imported. You can now close this window";
            }
            catch (Exception ex)
            {
              ProjectData.SetProjectError(ex);
              MessageBox.Show("This program must be run as administrator privileges." + Environment.NewLine + "Error: " + ex.Message);
              ProjectData.ClearProjectError();
            }
          }
          else
          {
            this.TextBlockLicenceStatus.Text = "This licence has not been imported as it was not accepted. Visit us at http://licences.example to get a licence.";
            // -2 separates a declined licence from an invalid one for the startup caller.
            licenceCode = -2;
          }
        }
        else if (licenceCode == 0)
          this.TextBlockLicenceStatus.Text = "Imported Licence File is Expired. Current Licence has not been effected.";
        else if (licenceCode == -1)
          this.TextBlockLicenceStatus.Text = "Imported Licence File is Invalid. Current Licence has not been effected.";
      }
      return licenceCode;
    }

    /// <summary>
    /// Browse path: results are reported only through the status text, the return code is ignored,
    /// and the window stays open.
    /// </summary>
    private void ButtonBrowse_Click(object sender, RoutedEventArgs e)
    {
      OpenFileDialog openFileDialog = new OpenFileDialog();
      openFileDialog.Filter = "Licence Files|*.licence;*.svclicence";
      openFileDialog.Multiselect = false;
      if (openFileDialog.ShowDialog() != true)
        return;
      this.TextBlockLicenceStatus.Text = "Validating Licence File";
      this.UseLicenceCode(openFileDialog.FileName);
    }
  }
}
