using System;
using System.Collections.Generic;
using System.Linq;
using NorvaFen.Data;
using NorvaFen.Models;
using Xunit;

namespace NorvaFen.Tests
{
    public class WriteOffTests
    {
        private static WriteOffDocument Document(long productId, decimal quantity)
        {
            return new WriteOffDocument
            {
                WarehouseId = 1,
                Reason = "Пошкодження",
                Items = new List<WriteOffItem> { new WriteOffItem { ProductId = productId, Quantity = quantity, UnitCost = 10m } }
            };
        }

        [Fact]
        public void WriteOffLowersStockAndIsListed()
        {
            using var data = new TestData();
            long admin = PosTestData.Admin();
            long product = PosTestData.Product("71001", 10m);
            var inventory = new InventoryRepository();

            long id = inventory.PostWriteOff(Document(product, 3m), admin);

            Assert.Equal(7m, PosTestData.Stock(product));
            var listed = inventory.GetRecentWriteOffs().Single(x => x.Id == id);
            Assert.Equal(1, listed.ItemCount);
            Assert.Equal(30m, listed.TotalCost);
            Assert.Equal("Пошкодження", listed.Reason);
        }

        [Fact]
        public void WriteOffWithoutReasonIsRefused()
        {
            using var data = new TestData();
            long admin = PosTestData.Admin();
            long product = PosTestData.Product("71002", 10m);
            var document = Document(product, 1m);
            document.Reason = " ";

            Assert.Throws<InvalidOperationException>(() => new InventoryRepository().PostWriteOff(document, admin));
            Assert.Equal(10m, PosTestData.Stock(product));
        }

        [Fact]
        public void EditingWriteOffToSmallerQuantityGivesTheDifferenceBack()
        {
            using var data = new TestData();
            long admin = PosTestData.Admin();
            long product = PosTestData.Product("71003", 10m);
            var inventory = new InventoryRepository();
            long id = inventory.PostWriteOff(Document(product, 3m), admin);

            var document = inventory.GetWriteOff(id);
            document.Items.Single().Quantity = 1m;
            inventory.UpdateWriteOff(document, admin);

            Assert.Equal(9m, PosTestData.Stock(product));
            var saved = inventory.GetWriteOff(id);
            Assert.Equal(1m, saved.Items.Single().Quantity);
            Assert.Equal(10m, saved.TotalCost);
        }

        [Fact]
        public void StocktakePostsCorrectionsBelowAndAboveAndCannotBePostedTwice()
        {
            using var data = new TestData();
            long admin = PosTestData.Admin();
            long shortProduct = PosTestData.Product("71004", 10m);
            long surplusProduct = PosTestData.Product("71005", 5m);
            var inventory = new InventoryRepository();
            long inventoryId = inventory.CreateInventory(1, "Тест", admin);

            Count(inventory, inventoryId, shortProduct, 7m);
            Count(inventory, inventoryId, surplusProduct, 6m);
            InventoryPostResult result = inventory.PostInventory(inventoryId, admin);

            Assert.Equal(2, result.CountedItems);
            Assert.Equal(2, result.CorrectedItems);
            Assert.Equal(-2m, result.NetQuantityCorrection);
            Assert.Equal(7m, PosTestData.Stock(shortProduct));
            Assert.Equal(6m, PosTestData.Stock(surplusProduct));
            Assert.Throws<InvalidOperationException>(() => inventory.PostInventory(inventoryId, admin));
            Assert.Equal(7m, PosTestData.Stock(shortProduct));
        }

        // As InventoryCountWindow stores a counted line.
        private static void Count(InventoryRepository inventory, long inventoryId, long productId, decimal actual)
        {
            var item = inventory.GetInventoryItemByProduct(inventoryId, productId);
            item.CountedAt = DateTime.Now;
            item.ExpectedAtCount = inventory.GetExpectedAt(inventoryId, productId, item.CountedAt.Value);
            item.ActualQuantity = actual;
            inventory.SaveInventoryItem(inventoryId, item);
        }
    }
}
