create procedure dbo.GetCustomer @id int
as
select id, name from dbo.Customers where id = @id
