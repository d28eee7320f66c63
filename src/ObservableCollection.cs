/*
 * Declares a generic class with two type parameters whose only member is an empty constructor.
 */
using System.Collections.ObjectModel;



namespace Garlelio
{
    public class ObservableCollection<T1,T2>
    {
        public ObservableCollection()
        {

        }
    }
}
