/*
 * Declares four business modules, numbered 0 to 3 by order.
 */
namespace AltaVo.Views.Modules
{
    public enum BusinessModule { Sales, Purchase, Inventory, Finance }
}
