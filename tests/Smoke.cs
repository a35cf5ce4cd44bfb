using Xunit;
public class Smoke { [Fact] public void Runs() { Assert.Equal("0.8.13", typeof(MainForm).Assembly.GetName().Version.ToString(3)); } }
