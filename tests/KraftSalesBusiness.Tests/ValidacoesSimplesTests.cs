/*
 * Checks PedidoBusiness members that need no seeded data. The class does not derive from
 * TesteBase, so no database or ERP folder is prepared for it.
 */
using Xunit;

namespace KraftSalesBusiness.Tests
{
    public class ValidacoesSimplesTests
    {
        [Fact]
        public void ValidaPedidoConsig_SoTiposConsignados()
        {
            Assert.True(PedidoBusiness.ValidaPedidoConsig("604"));
            Assert.True(PedidoBusiness.ValidaPedidoConsig("504"));
            Assert.False(PedidoBusiness.ValidaPedidoConsig("601"));
        }

        [Fact]
        public void CalcularDescontoBoleto_PercentualFracaoEValorDigitado()
        {
            var business = new PedidoBusiness();
            // Per the test name, a percentage of 5 and the fraction 0.05 both yield 10. A
            // percentage of 0 falls back to the typed value 99.
            Assert.Equal(10m, business.CalcularDescontoBoleto(10, 20, 5, 99));
            Assert.Equal(10m, business.CalcularDescontoBoleto(10, 20, 0.05m, 99));
            Assert.Equal(99m, business.CalcularDescontoBoleto(10, 20, 0, 99));
        }

        [Fact]
        public void RemoveSpecialCharactersAccents_TiraAcentosESimbolos()
        {
            Assert.Equal("Acao, e", PedidoBusiness.RemoveSpecialCharactersAccents("Ação, é!"));
            // Passing false also removes the comma and space, along with the accents and "!".
            Assert.Equal("Acaoe", PedidoBusiness.RemoveSpecialCharactersAccents("Ação, é!", false));
        }
    }
}
