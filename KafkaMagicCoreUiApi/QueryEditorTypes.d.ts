// Typings for the query editor: the Context a topic query filter receives, and may return changed.
// A filter returns true to keep the message, false or null to drop it, or a Context to replace it.

interface Context {
    /** Message timestamp (UTC). */
    Timestamp: Date;
    Topic: string;
    Partition: number;
    Offset: number;
    /** Schema id read from the message, when it was decoded with a schema. */
    SchemaId: number | null;
    /** "Avro", "Json" or empty. */
    SchemaType: string | null;
    /** Key bytes. */
    Key: number[] | null;
    Headers: { [name: string]: string } | null;
    /** The message: parsed when it is JSON, otherwise its text. */
    Message: any;
    /** Decoding error, if any. */
    Error: string | null;
    /** Set on a returned Context to copy the original message bytes instead of Message. */
    CopyOriginalMessageBytes?: boolean;
}

declare const Context: Context;
