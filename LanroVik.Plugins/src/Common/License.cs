/*
 * Checks that a stored license key allows the plugin to run, and throws
 * InvalidPluginExecutionException when it does not. CheckIfValid reads the key from the first
 * AutoMerge configuration record of the LicenseKey list type and decrypts it with
 * SimpleEncryption. It then splits the plain text into an organization name and a final
 * 19-character date. The key passes if that date is today or later and the name equals the given
 * organization or the trial name. A missing key decrypts to nothing and fails.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using LanroVik.Plugins.Common;



namespace LanroVik.Plugins.Common
{
    public class License
    {
        #region ATTRIBUTES
        private static string TrialOrganizationName = "AutoMergeTrial";

        #endregion
        #region METHODS

        public static void CheckIfValid(IOrganizationService service, string organizationName)
        {
            License License = new License();
            string decryptedLicenseKey = License.GetDecryptedLicenseKey(service);
            bool isLicenseKeyValid = CheckIfLicenseKeyValid(service,decryptedLicenseKey, organizationName);
            if (!isLicenseKeyValid)
            {
                throw new InvalidPluginExecutionException("AutoMerge License Key needed or not valid!");
            }
        }

        private static bool CheckIfLicenseKeyValid(IOrganizationService service, string decryptedLicenseKey, string organizationName)
        {
            // Anything shorter than the 19-character date suffix, including the empty string
            // returned for a missing record, is invalid.
            if (decryptedLicenseKey.Length < 19)
                return false;

            // For "OrgA2030-01-01 00:00:00", the prefix "OrgA" is the organization and the last 19
            // characters are the expiry date; Convert.ToDateTime throws if the suffix does not
            // parse under the current culture.
            string orgName = decryptedLicenseKey.Substring(0, decryptedLicenseKey.Length - 19);
            DateTime myDate = Convert.ToDateTime(decryptedLicenseKey.Substring(decryptedLicenseKey.Length - 19, 19));

            // Only the date parts are compared, so a midnight expiry stays valid through that
            // whole day.
            if (organizationName == orgName && DateTime.Now.Date <= myDate)
            {
                return true;
            }
            else if (orgName == TrialOrganizationName && DateTime.Now.Date <= myDate)
            {
                return true;
            }
            else
                return false;


        }

        private string GetDecryptedLicenseKey(IOrganizationService service)
        {
            string licenseKey = GetLicenseKey(service);
            // GetLicenseKey returns string.Empty rather than null for every missing case, so this
            // equality check covers them all.
            if (licenseKey == string.Empty)
                return string.Empty;

            SimpleEncryption simpleCrypt = new SimpleEncryption();
            string decryptedLicenseKey = simpleCrypt.Decrypt(licenseKey);
            return decryptedLicenseKey;

        }

        public string GetLicenseKey(IOrganizationService service)
        {
            Methods methods = new Methods(service);
            EntityCollection ec = methods.FetchAutoMergeConfiguration(string.Empty, CrmEntity.AutoMergeConfiguration.ListTypeEnum.LicenseKey);
            if (ec == null)
                return string.Empty;

            if (ec.Entities == null)
                return string.Empty;

            if (ec.Entities.Count < 1)
                return string.Empty;


            CrmEntity.AutoMergeConfiguration ame = new CrmEntity.AutoMergeConfiguration();
            // The encrypted key is stored in the record's field list column, whose name comes from
            // an AutoMergeConfiguration instance.
            string licenseKey = ec.Entities[0].GetAttributeValue<string>(ame.FieldList);
            if (string.IsNullOrEmpty(licenseKey))
                return string.Empty;

            return licenseKey;
        }
        #endregion

    }



}
