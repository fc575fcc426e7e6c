/*
 * Pairs a resource type with an operation, compared by value.
 */
namespace Oblatix.CyveTor.Server.Security;

public record ResourceTypeOperation(ResourceType ResourceType, Operation Operation);
