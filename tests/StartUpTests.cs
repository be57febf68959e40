using System;
using Xunit;

namespace WindowsFormsApplication1.Tests
{
    [Collection("Program")]
    public class StartUpTests
    {
        private readonly ProgramFixture program;

        public StartUpTests(ProgramFixture program)
        {
            this.program = program;
        }

        [Fact]
        public void StartUpShowsTheCharacterAndFollowsTheNewestLog()
        {
            string date = DateTime.Now.ToString("yyyyMMdd");
            Assert.Equal("Combat_" + date + "_1.txt", IO.fileName);
            Assert.True(ProgramFixture.WaitFor(() => program.ControlText("ParseStatusLabel").Contains(date + "_1")));
            Assert.Contains("Hero (Champion)", program.ListItems("PlayersListBox"));
            Assert.Equal("Not Connected", program.ControlText("ConnectionStatusLabel"));
            Assert.True(Skills.instance.ContainsKey("Sword Strike"));
        }
    }
}
