/*
 * Entry point that reports any exception from Joiner on stderr and returns 1.
 */
using System;

public class Program
{
    public static int Main(string[] args)
    {
        try
        {
            return Joiner.Run(args);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("❌ " + ex.Message);
            return 1;
        }
    }
}
