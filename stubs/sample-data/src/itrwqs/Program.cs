// The sample product that the stub update server ships as "qs".
public static class Program
{
    public static void Main(string[] args)
    {
        System.Console.WriteLine("IT Remote Quicksupport (sample) started with: " + string.Join(" ", args));
    }
}
