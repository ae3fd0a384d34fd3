create procedure dbo.GetOrders @customerId int
as
select id, total, placedOn from dbo.Orders where customerId = @customerId order by placedOn
