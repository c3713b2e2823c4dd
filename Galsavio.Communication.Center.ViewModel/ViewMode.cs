/*
 * Defines a two-value mode, Create or Edit, for view models.
 */
namespace Galsavio.Communication.Center.ViewModel
{
    public enum ViewMode
    {
        Create,
        Edit
    }
}
