// Stand-in for the real installer (setup.exe): installs nothing, only says that it was started and from where.
class Setup
{
    static void Main() => System.Console.WriteLine("setup started from " + typeof(Setup).Assembly.Location);
}
