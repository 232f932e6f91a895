// The files import CyneRa.Services but use none of its types; its types are not part of the
// sources, so the namespace is declared empty.
namespace CyneRa.Services
{
}
