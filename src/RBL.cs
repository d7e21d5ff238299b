/*
 * Makes RadioButtonList's protected view-state load and save methods publicly callable.
 */
using System.Web.UI.WebControls;

namespace UploadFiles
{
    public class RBL : RadioButtonList
    {
        public void MyLoadViewState(object savedviewstate)
        {
            base.LoadViewState(savedviewstate);
        }

        public object MySaveViewState()
        {
            return base.SaveViewState();
        }
    }
}
