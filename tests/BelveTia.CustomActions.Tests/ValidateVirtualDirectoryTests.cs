/*
 * Runs the two virtual-directory validation actions through Machine.Run with no run mode and reads
 * the properties printed at session end through Machine.Property. A valid name sets
 * WEBSITE_VDIRNAME_VALID to 1, empties WEBSITE_ERROR and derives TARGETDIR and WEBSITE_URL from
 * the name; an invalid one still ends in Success but sets VALID to 0 and an error text.
 */
using Xunit;

namespace BelveTia.CustomActions.Tests
{
    public class ValidateVirtualDirectoryTests
    {
        [Fact]
        public void ValidNewNameShowsItsFolderAndUrl()
        {
            using (Machine machine = new Machine())
            {
                string output = machine.Run("ValidateVirtualDirectory", "WEBSITE_ID=1", "WEBSITE_VDIRNAME=Tracker", "WEBSITE_OVERWRITE_VDIR=0");
                Assert.Contains("Result: Success", output);
                Assert.Equal("1", Machine.Property(output, "WEBSITE_VDIRNAME_VALID"));
                Assert.Equal("", Machine.Property(output, "WEBSITE_ERROR"));
                Assert.Equal(machine["wwwroot/Tracker"], Machine.Property(output, "TARGETDIR"));
                Assert.Equal("http://localhost/Tracker", Machine.Property(output, "WEBSITE_URL"));
            }
        }

        [Fact]
        public void ChangedNameThatIsBlankOrOddIsRefusedAndKeepsTheFolder()
        {
            using (Machine machine = new Machine())
            {
                // The changed-name action reads the _Changed properties; a blank name is refused
                // and the preset TARGETDIR of /kept survives.
                string output = machine.Run("ValidateChangedVirtualDirectory", "WEBSITE_ID_Changed=1", "WEBSITE_VDIRNAME_Changed=", "TARGETDIR=/kept");
                Assert.Contains("Result: Success", output);
                Assert.Equal("0", Machine.Property(output, "WEBSITE_VDIRNAME_VALID"));
                Assert.Equal("Invalid virtual directory name (cannot be blank).", Machine.Property(output, "WEBSITE_ERROR"));
                Assert.Equal("/kept", Machine.Property(output, "TARGETDIR"));

                // A hyphen is refused, and WEBSITE_URL is never set, so Property finds no line for
                // it and returns null.
                output = machine.Run("ValidateChangedVirtualDirectory", "WEBSITE_ID_Changed=1", "WEBSITE_VDIRNAME_Changed=My-App");
                Assert.Equal("Invalid virtual directory name (only A-Z, 0-9 allowed).", Machine.Property(output, "WEBSITE_ERROR"));
                Assert.Null(Machine.Property(output, "WEBSITE_URL"));
            }
        }
    }
}
