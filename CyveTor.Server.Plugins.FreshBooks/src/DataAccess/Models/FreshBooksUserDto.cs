/*
 * JSON shape of a user; business_memberships binds to Memberships, which FreshBooksUser.FromDto
 * flattens.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

public record FreshBooksUserDto(
    string Email,
    int Id,
    [property: JsonPropertyName("business_memberships")]
    BusinessMembershipsDto[] Memberships);
