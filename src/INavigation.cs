/*
 * Asynchronous contract for pushing and popping pages, plain or modal, each returning an awaitable
 * task.
 */
using System.Threading.Tasks;
using Xamarin.Forms;

namespace App1
{
    public interface INavigation
    {
        Task PushAsync(Page page);
        Task<Page> PopAsync();
        Task PopToRootAsync();
        Task PushModalAsync(Page page);
        Task<Page> PopModalAsync();
    }
}
