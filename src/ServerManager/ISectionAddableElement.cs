using Allabex.WCF.Common;

namespace ServerManager
{
    /// <summary>
    /// BuildAdd and ToString(add) must be inverses: the value format made by BuildAdd is the one
    /// ToString parses.
    /// </summary>
    public interface ISectionAddableElement
    {

        /// <summary>
        /// Создает Add для текущего элемента
        /// </summary>
        add BuildAdd();

        /// <summary>
        /// Получает строковое представление для XML-файла на основе Add
        /// </summary>
        string ToString(add add);
    }
}
