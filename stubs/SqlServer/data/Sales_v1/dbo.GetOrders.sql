create procedure dbo.GetOrders @customerId int
as
select id, total from dbo.Orders where customerId = @customerId
