/*
 * Declares an IOException subtype with a message and an optional inner exception.
 */
using System.IO;
using System.Text.Json;
namespace CaldeVio;
public sealed class PublisherWorkspaceDirtyException:IOException{public PublisherWorkspaceDirtyException(string message,Exception? inner=null):base(message,inner){}}
