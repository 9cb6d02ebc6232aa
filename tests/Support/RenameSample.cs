namespace Talvetro.Tests.Support;

/// <summary>A one-class library whose private field is hidden, once renamed, by a parameter.</summary>
internal static class RenameSample
{
    public static void Write(TempDir dir)
    {
        dir.Write("Sample.csproj", """
            <Project Sdk="Microsoft.NET.Sdk">
              <PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup>
            </Project>
            """);
        dir.Write("Counter.cs", """
            namespace Sample;
            public class Counter
            {
                private int _count;
                public void Add(int count) { _count += count; }
                public int Total => _count;
            }
            """);
    }
}
