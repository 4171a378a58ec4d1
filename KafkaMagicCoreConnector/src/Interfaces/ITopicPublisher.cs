/*
 * Declares a disposable publisher contract that sends one item of type T asynchronously. Callers
 * may add key bytes, headers, a partition and a registered schema. The subject naming strategy
 * defaults to the topic name.
 */
using Confluent.SchemaRegistry;
using KafkaMagic.Core.Types.Cluster;
using KafkaMagic.Core.Types.Config;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace KafkaMagic.Core.Connector.Interfaces
{
    public interface ITopicPublisher<T> : IDisposable
    {
        Task PublishAsync(T data, byte[] key = null, IEnumerable<MessageHeader> messageHeaders = null, int? partitionId = null, RegisteredSchema schema = null, SubjectNameStrategyEx subjectNameStrategy = SubjectNameStrategyEx.TopicName);
    }
}
