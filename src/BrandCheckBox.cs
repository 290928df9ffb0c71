using System.Windows.Forms;
class BrandCheckBox : CheckBox { }
