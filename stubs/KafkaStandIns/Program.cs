// Stand-ins for a Kafka cluster (one broker) and a schema registry, for trying and testing the
// project here where neither server can be had. Usage: dotnet run --project stubs/KafkaStandIns
// [brokerPort=9092] [registryPort=8081]; both listen on 127.0.0.1 and keep everything in memory.
namespace KafkaStandIns;

public static class StandIns
{
    public static async Task Main(string[] args)
    {
        int brokerPort = args.Length > 0 ? int.Parse(args[0]) : 9092;
        int registryPort = args.Length > 1 ? int.Parse(args[1]) : 8081;

        var broker = new KafkaBroker(brokerPort);
        broker.Start();
        var registry = await SchemaRegistry.StartAsync(registryPort);
        Console.WriteLine($"Kafka broker stand-in on {broker.BootstrapServers}, schema registry stand-in on {registry.Url}");
        // The registry's host ends on Ctrl+C or SIGTERM; the broker's listener ends with the process.
        await registry.WaitForShutdownAsync();
    }
}
