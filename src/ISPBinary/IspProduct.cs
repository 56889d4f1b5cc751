/*
 * Holds one XmlConfig row's formatted ElementPath and VerifyPath and turns them into a
 * ProductExtension element with Product and Version attributes. Each attribute is taken from the
 * first single-quoted value of the matching path. IspSession.GetProducts creates these objects,
 * and SaveCustomActionInfo appends the element for each product that passes Valid.
 */
using System;
using System.Xml;

namespace torneTec.PatchCreator.ISPBinary
{
    /// <summary>
    /// product class
    /// </summary>
    public class IsProduct
    {
        private readonly string _elementPath = string.Empty;
        private readonly string _verifyPath = string.Empty;

        /// <summary>
        /// IsProduct
        /// </summary>
        /// <param name="elementPath">ElementPath</param>
        /// <param name="verifyPath">VerifyPath</param>
        public IsProduct(string elementPath, string verifyPath)
        {
            _elementPath = elementPath;
            _verifyPath = verifyPath;
        }

        /// <summary>
        /// Are product/verifypath and product/elementpath valid?
        /// </summary>
        public virtual bool Valid 
        {
            // Only VerifyPath is tested: it must be non-empty and contain "ProductExtension".
            // ElementPath is not checked.
            get { return (!string.IsNullOrEmpty(_verifyPath) && (_verifyPath.Contains("ProductExtension"))); }
        }

        /// <summary>
        /// Returns the product version string.
        /// </summary>
        /// <returns>string - product version</returns>
        string GetVersionString()
        {
            try
            {
                // Returns the text between the first two single quotes. For "...[@Version='2.1']",
                // the text after the first quote is "2.1']", the part from the next quote is "']",
                // and cutting that length off leaves "2.1". With fewer than two quotes, the second
                // IndexOf returns -1, so Substring throws; that is logged and rethrown.
                string afterOpeningQuote = _verifyPath.Substring(_verifyPath.IndexOf("'") + 1);
                string fromClosingQuote = afterOpeningQuote.Substring(afterOpeningQuote.IndexOf("'"));
                return afterOpeningQuote.Substring(0, afterOpeningQuote.Length - fromClosingQuote.Length);
            }
            catch (Exception e)
            {
                IspHelper.session.Log(Properties.Resources.ISP_ExceptionBaseMessage + "(ISProduct.GetVersionString): " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Gets the ProductExtension XML header.
        /// </summary>
        /// <returns>string - generic product header</returns>
        public virtual XmlNode GetProductExtensionXml(XmlDocument doc)
        {
            try
            {
                // The element is created in the root element's namespace so it matches the
                // document it is appended to. The document must have a root element.
                XmlElement header = doc.CreateElement("ProductExtension", doc.DocumentElement.NamespaceURI);
                header.SetAttribute("Product", GetProduct());
                header.SetAttribute("Version", GetVersionString());

                return header;
            }
            catch (Exception e)
            {
                IspHelper.session.Log(Properties.Resources.ISP_ExceptionBaseMessage + "(ISProduct.GetProductExtensionXml): " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns the UniqueName of the product.
        /// </summary>
        /// <returns></returns>
        string GetProduct()
        {
            try
            {
                // Uses the same two-quote extraction on ElementPath, giving the UniqueName that
                // ExistsProductExtension compares against Product.
                string afterOpeningQuote = _elementPath.Substring(_elementPath.IndexOf("'") + 1);
                string fromClosingQuote = afterOpeningQuote.Substring(afterOpeningQuote.IndexOf("'"));
                return afterOpeningQuote.Substring(0, afterOpeningQuote.Length - fromClosingQuote.Length);
            }
            catch (Exception e)
            {
                IspHelper.session.Log(Properties.Resources.ISP_ExceptionBaseMessage + "(ISProduct.GetProduct): " + e.Message);
                throw;
            }
        }
    }
}
