function _automationScriptExecute_BB0D322BD8EB403D(connector, validateOnly, cancellationToken) { function _automationScriptWrapper_BB0D322BD8EB403D() {/*AutomationScriptText*/
    }
    // Automation script wrapper. The user's script is placed at the marker on the first line, so
    // that the line numbers in its error messages are the script's own, and runs with the script
    // API defined below (function declarations are hoisted); every call goes to the connector host
    // object, in dry-run mode when validateOnly is set. A cluster argument is a saved cluster's
    // name or a cluster configuration object. The script's return value comes back as JSON.

    function checkCancelled() {
        if (cancellationToken.IsCancellationRequested)
            throw new Error('Script cancelled.');
    }

    function byName(cluster) {
        checkCancelled();
        if (cluster === undefined || cluster === null)
            return true;
        return typeof cluster === 'string';
    }

    function json(value) {
        if (value === undefined || value === null)
            return null;
        return typeof value === 'string' ? value : JSON.stringify(value);
    }

    function parse(text) {
        return text === undefined || text === null ? null : JSON.parse(text);
    }

    function registry(cluster) {
        return json(cluster.SchemaRegistry !== undefined ? cluster.SchemaRegistry : cluster);
    }

    function optional(value) {
        return value === undefined ? null : value;
    }

    function toArray(hostArray) {
        if (hostArray === undefined || hostArray === null)
            return null;
        var result = [];
        for (var i = 0; i < hostArray.Length; i++)
            result.push(hostArray[i]);
        return result;
    }

    function toDateTime(value) {
        if (value === undefined || value === null)
            return null;
        return DateTime.Parse(new Date(value).toISOString());
    }

    // A string key is sent as its UTF-8 bytes.
    function keyJson(key) {
        if (key === undefined || key === null)
            return null;
        if (typeof key === 'string')
            key = Array.from(unescape(encodeURIComponent(key))).map(function (c) { return c.charCodeAt(0); });
        return JSON.stringify(key);
    }

    function messageContext(context) {
        return {
            MessageJson: json(context.Message),
            HeadersJson: json(context.Headers),
            KeyJson: keyJson(context.Key),
            Partition: optional(context.Partition)
        };
    }

    // The filter receives the message context (Message parsed when it is JSON) and returns true
    // to keep it, false or null to drop it, or a changed context.
    function filterCallback(filter) {
        return new FilterFunctionCallback(function (contextJson) {
            if (!filter)
                return contextJson;
            var context = JSON.parse(contextJson);
            try { context.Message = JSON.parse(context.Message); } catch (e) { }
            var result = filter(context);
            if (result === true)
                return contextJson;
            if (!result)
                return null;
            if (result.Message !== undefined && result.Message !== null && typeof result.Message !== 'string')
                result.Message = JSON.stringify(result.Message);
            return JSON.stringify(result);
        });
    }

    function createTopic(cluster, topicName, partitions, replicationFactor, avroSchema) {
        if (byName(cluster))
            connector.CreateTopic(validateOnly, cluster, topicName, partitions || 0, replicationFactor || 0, json(avroSchema));
        else
            connector.CreateTopicCO(validateOnly, json(cluster), topicName, partitions || 0, replicationFactor || 0, json(avroSchema));
        return new Topic(cluster, topicName);
    }

    // Without a source cluster the source topic is read from the target cluster; partitions 0
    // means as many as the source topic has.
    function createTopicClone(targetCluster, newTopicName, sourceTopicName, sourceCluster, partitions, replicationFactor) {
        var p = partitions || 0, r = replicationFactor || 0;
        if (sourceCluster === undefined || sourceCluster === null) {
            if (byName(targetCluster))
                connector.CreateTopicClone(validateOnly, targetCluster, newTopicName, sourceTopicName, p, r);
            else
                connector.CreateTopicCloneCO1(validateOnly, json(targetCluster), newTopicName, sourceTopicName, p, r);
        } else if (typeof sourceCluster === 'string') {
            if (byName(targetCluster))
                connector.CreateTopicClone(validateOnly, targetCluster, newTopicName, sourceTopicName, sourceCluster, p, r);
            else
                connector.CreateTopicCloneCO1(validateOnly, json(targetCluster), newTopicName, sourceTopicName, sourceCluster, p, r);
        } else {
            if (byName(targetCluster))
                connector.CreateTopicCloneCO2(validateOnly, targetCluster, newTopicName, sourceTopicName, json(sourceCluster), p, r);
            else
                connector.CreateTopicCloneCO3(validateOnly, json(targetCluster), newTopicName, sourceTopicName, json(sourceCluster), p, r);
        }
        return new Topic(targetCluster, newTopicName);
    }

    function getMetadata(cluster, topicName) {
        return parse(byName(cluster)
            ? connector.GetMetadata(cluster, optional(topicName))
            : connector.GetMetadataCO(json(cluster), optional(topicName)));
    }

    function getClusterConfig(clusterName) {
        checkCancelled();
        return parse(connector.GetClusterConfig(clusterName));
    }

    function getSchema(cluster, subject, version) {
        return byName(cluster)
            ? connector.GetSchema(validateOnly, cluster, subject, optional(version))
            : connector.GetSchemaCO(validateOnly, registry(cluster), subject, optional(version));
    }

    function getSchemaById(cluster, schemaId) {
        return byName(cluster)
            ? connector.GetSchemaById(validateOnly, cluster, schemaId)
            : connector.GetSchemaByIdCO(validateOnly, registry(cluster), schemaId);
    }

    function getAvroSchema(cluster, topicName, version) {
        return byName(cluster)
            ? connector.GetAvroSchema(validateOnly, cluster, topicName, optional(version))
            : connector.GetAvroSchemaCO(validateOnly, registry(cluster), topicName, optional(version));
    }

    // Returns the new schema id (0 in a dry run, nothing with a configuration object).
    function registerSchema(cluster, subject, schema, schemaType, compatibility) {
        if (byName(cluster))
            return connector.RegisterSchema(validateOnly, cluster, subject, json(schema), schemaType || 'Avro', optional(compatibility));
        connector.RegisterSchemaCO(validateOnly, registry(cluster), subject, json(schema), schemaType || 'Avro', optional(compatibility));
    }

    function registerAvroSchema(cluster, topicName, schema) {
        if (byName(cluster))
            connector.RegisterAvroSchema(validateOnly, cluster, topicName, json(schema));
        else
            connector.RegisterAvroSchemaCO(validateOnly, registry(cluster), topicName, json(schema));
    }

    function deleteSchema(cluster, subject) {
        return toArray(byName(cluster)
            ? connector.DeleteSchema(validateOnly, cluster, subject)
            : connector.DeleteSchemaCO(validateOnly, registry(cluster), subject));
    }

    function deleteSchemaVersion(cluster, subject, version) {
        return toArray(byName(cluster)
            ? connector.DeleteSchemaVersion(validateOnly, cluster, subject, optional(version))
            : connector.DeleteSchemaVersionCO(validateOnly, registry(cluster), subject, optional(version)));
    }

    // context: { Message, Key, Headers, Partition }; options: { SchemaId, SchemaSubject,
    // SubjectNameStrategy, PartitionId, CompressionType, CompressionLevel }.
    function publishMessage(cluster, topicName, context, useSchema, options) {
        var contextJson = JSON.stringify(messageContext(context));
        if (byName(cluster))
            connector.PublishMessage(validateOnly, cluster, topicName, contextJson, !!useSchema, json(options));
        else
            connector.PublishMessageCO(validateOnly, json(cluster), topicName, contextJson, !!useSchema, json(options));
    }

    function publishMessages(cluster, topicName, contexts, useSchema, options) {
        var contextsJson = JSON.stringify(contexts.map(messageContext));
        if (byName(cluster))
            connector.PublishMessages(validateOnly, cluster, topicName, contextsJson, !!useSchema, json(options));
        else
            connector.PublishMessagesCO(validateOnly, json(cluster), topicName, contextsJson, !!useSchema, json(options));
    }

    function Topic(cluster, topicName) {
        this.cluster = cluster;
        this.name = topicName;
    }

    Topic.prototype.delete = function () {
        if (byName(this.cluster))
            connector.DeleteTopic(validateOnly, this.cluster, this.name);
        else
            connector.DeleteTopicCO(validateOnly, json(this.cluster), this.name);
    };

    // options: { UseSchema, MaxResults, MinTimestamp, MaxTimestamp, Partitions: [{ PartitionId,
    // MinOffset, MaxOffset }], CollectResults (default true), Ascending (default true) }.
    Topic.prototype.search = function (filter, options) {
        options = options || {};
        var args = [validateOnly, byName(this.cluster) ? this.cluster : json(this.cluster), this.name, !!options.UseSchema,
            options.MaxResults || 100, filterCallback(filter), toDateTime(options.MinTimestamp), toDateTime(options.MaxTimestamp),
            json(options.Partitions), options.CollectResults !== false, options.Ascending !== false];
        return parse(byName(this.cluster) ? connector.Search(...args) : connector.SearchCO(...args));
    };

    Topic.prototype.getStats = function () {
        return parse(byName(this.cluster)
            ? connector.GetTopicStats(validateOnly, this.cluster, this.name)
            : connector.GetTopicStatsCO(validateOnly, json(this.cluster), this.name));
    };

    Topic.prototype.getMetadata = function () {
        return getMetadata(this.cluster, this.name);
    };

    Topic.prototype.publishMessage = function (context, useSchema, options) {
        publishMessage(this.cluster, this.name, context, useSchema, options);
    };

    Topic.prototype.publishMessages = function (contexts, useSchema, options) {
        publishMessages(this.cluster, this.name, contexts, useSchema, options);
    };

    function reportProgress(data) {
        checkCancelled();
        connector.ReportProgress(json(data));
    }

    // Waits in short steps so that a cancelled script stops waiting.
    function delay(milliseconds) {
        for (var left = milliseconds; left > 0; left -= 100) {
            checkCancelled();
            connector.Delay(Math.min(left, 100));
        }
        checkCancelled();
    }

    var result = _automationScriptWrapper_BB0D322BD8EB403D();
    return result === undefined ? null : JSON.stringify(result);
}
