/*
 * Separates device groups from program groups held in the same group table.
 */
namespace brireria.Core.Device.Model.Device;

public enum GroupType
{
    Device,
    Program
}
