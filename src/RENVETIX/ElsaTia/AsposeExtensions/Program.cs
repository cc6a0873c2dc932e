/*
 * Entry point that parses the arguments and, if parsing succeeds, executes the command.
 */
using RENVETIX;

namespace RENVETIX.ElsaTia.AsposeExtensions
{
    public static class MainClass
    {
        public static void Main(string[] args)
        {
            ArgumentParser.Parse(args)?.Execute();
        }
    }
}
