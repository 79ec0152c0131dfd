using System;

namespace IronSoftware.Exceptions
{
    /// <summary>
    /// Thrown for licensing failures; the product-based constructors build the message from two
    /// members of the product plus fixed text between them.
    /// </summary>
    sealed class LicensingException : global::System.Exception
    {
        public LicensingException() : base() { }

        public LicensingException(string message) : base(message) { }

        public LicensingException(RalviVo.Extensions.nmwsmn product) : base(product.wvfsbu + RalviVo.Extensions.nmwsyk.ttjrlk(20730) + product.wvfsbv + RalviVo.Extensions.nmwsyk.ttjrlk(20633)) {}
        public LicensingException(RalviVo.Extensions.nmwsmn product, string message) : base(product.wvfsbu + RalviVo.Extensions.nmwsyk.ttjrlk(20639) + product.wvfsbv + RalviVo.Extensions.nmwsyk.ttjrlk(20531) + message) { }
    }
}
