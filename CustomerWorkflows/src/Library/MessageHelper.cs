/*
 * Holds fixed English texts for a tool that either lists or clears option-set values no longer
 * allowed on records. They cover prompts, mode banners, progress notes, result headings and an
 * error prefix.
 */
namespace CustomerWorkflows.Library
{
    public class MessageHelper
    {
        public const string ModeChoice = "Please enter L for List, C for Clear";
        public const string EnterEntityName = "Please enter an entity name : ";
        public const string InvalidMode = "Invalid running mode! Start over the application.";
        public const string PressAnyKeyToQuit = "Press any key to quit";
        public const string PressAnyKeyToContinue = "Press any key to continue";
        public const string Cleared = "Illegal Values Cleared";
        public const string ClearedList = "List of optionsets and total number of records which had illegal values";
        public const string List = "List of optionsets and total number of records which has illegal values";
        /// <summary>
        /// Ends with a colon and a space, so error text can be appended directly after it.
        /// </summary>
        public const string ErrorOccurred = "An error occurred: ";
        public const string NoRecord = "There is no record to list";
        public const string Title = "Illegal OptionSet Values Removal";
        public const string PleaseWait = "Please wait...";
        public const string ModeIsList = "Mode: LIST";
        public const string ModeIsClear = "Mode: CLEAR";
        /// <summary>
        /// Contains a {0} placeholder, which must be filled through string.Format before the text
        /// is shown.
        /// </summary>
        public const string ClearingIllegalOptionsetValue = "Clearing illegal optionset values for {0}";
        public const string Dot = ".";
    }
}
