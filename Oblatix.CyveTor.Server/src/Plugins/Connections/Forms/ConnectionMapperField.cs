/*
 * Form-field record of type "mapperfield" that passes Id, Name, IfField, IfValue and Description
 * to ConnectionField and adds titles, two option arrays, mapped results and an optional action.
 */
namespace Oblatix.CyveTor.Server.Plugins.Connections.Forms;

public record ConnectionMapperField(string Id, string Name, string FirstGridColumnTitle, string SecondGridColumnTitle,
    string AddNewMappingButtonTitle, string EditMappingModalTitle, string IfField, object IfValue,
    MapperOption[] FirstValues, MapperOption[] SecondValues, MapperResult[] MappedValues, ConnectionAction Action = null,
    string Description = null)
    : ConnectionField("mapperfield", Id, Name, IfField, IfValue, Description);
