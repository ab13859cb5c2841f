using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace app.Migrations
{
    [DbContext(typeof(Models.MyContext))]
    [Migration("20180423042330_v1711")]
    public partial class v1711 : Migration {
        protected override void Up(MigrationBuilder migrationBuilder)
    {
            migrationBuilder.CreateTable(name: "Classes", columns: (table) => {
                return new { id = table.Column<string>(nullable: false, maxLength: 50), code = table.Column<string>(nullable: false, maxLength: 50), gradeId = table.Column<string>(nullable: false, maxLength: 50), name = table.Column<string>(nullable: false, maxLength: 50), remark = table.Column<string>(maxLength: 1000, nullable: true), sort = table.Column<int>(nullable: false), state = table.Column<int>(nullable: false), termId = table.Column<string>(nullable: false, maxLength: 50) };
            }, constraints: (table) => {
                table.PrimaryKey("PK_Classes", x => x.id);
            });
            migrationBuilder.CreateTable(name: "Discount", columns: (table) => {
                return new { id = table.Column<string>(nullable: false, maxLength: 50), createTime = table.Column<long>(), createUser = table.Column<string>(maxLength: 50, nullable: true), discountCode = table.Column<string>(maxLength: 50, nullable: true), discountType = table.Column<int>(nullable: false), feeScaleId = table.Column<string>(maxLength: 50, nullable: false), money = table.Column<double>(nullable: false), remark = table.Column<string>(maxLength: 500, nullable: true), state = table.Column<int>(nullable: false), studentId = table.Column<string>(maxLength: 50, nullable: false), studentName = table.Column<string>(maxLength: 50, nullable: true), studentNo = table.Column<string>(maxLength: 50, nullable: true), times = table.Column<int>(nullable: false), updateTime = table.Column<long>(), updateUser = table.Column<string>(maxLength: 50, nullable: true), unitId = table.Column<string>(maxLength: 50, nullable: false) };
            }, constraints: (table) => {
                table.PrimaryKey("PK_Discount", x => x.id);
            });
            migrationBuilder.CreateTable(name: "Entrance", columns: (table) => {
                return new { id = table.Column<string>(nullable: false, maxLength: 50), code = table.Column<string>(maxLength: 50, nullable: true), createTime = table.Column<long>(), createUser = table.Column<string>(maxLength: 50, nullable: true), level = table.Column<int>(nullable: false), name = table.Column<string>(maxLength: 50, nullable: false), remark = table.Column<string>(maxLength: 50, nullable: true), termId = table.Column<string>(maxLength: 50, nullable: false), unitId = table.Column<string>(maxLength: 50, nullable: false) };
            }, constraints: (table) => {
                table.PrimaryKey("PK_Entrance", x => x.id);
            });
            migrationBuilder.CreateTable(name: "FeeOrder", columns: (table) => {
                return new { id = table.Column<string>(nullable: false, maxLength: 50), billNo = table.Column<string>(nullable: false, maxLength: 50), billTitle = table.Column<string>(nullable: true, maxLength: 200), createTime = table.Column<long>(), discount = table.Column<double>(), money = table.Column<double>(), payState = table.Column<int>(), printTimes = table.Column<int>(), studentId = table.Column<string>(maxLength: 50, nullable: false), paidMoney = table.Column<double>(), studentName = table.Column<string>(maxLength: 50, nullable: true), remark = table.Column<string>(maxLength: 500, nullable: true), state = table.Column<int>(nullable: false), summary = table.Column<string>(maxLength: 500, nullable: true), termId = table.Column<string>(maxLength: 50, nullable: false), unitId = table.Column<string>(maxLength: 50, nullable: false), userId = table.Column<string>(maxLength: 50, nullable: false) };
            }, constraints: (table) => {
                table.PrimaryKey("PK_FeeOrder", x => x.id);
            });
            migrationBuilder.CreateTable(name: "FeeOrderDetail", columns: (table) => {
                return new { id = table.Column<string>(nullable: false, maxLength: 50), discount = table.Column<double>(), feeName = table.Column<string>(maxLength: 50, nullable: true), feeOrderId = table.Column<string>(maxLength: 50, nullable: false), money = table.Column<double>(), paidMoney = table.Column<double>(), payId = table.Column<string>(maxLength: 50, nullable: true), refundId = table.Column<string>(maxLength: 50, nullable: true), scaleId = table.Column<string>(maxLength: 50, nullable: false), studentId = table.Column<string>(maxLength: 50, nullable: false), termId = table.Column<string>(maxLength: 50, nullable: false), type = table.Column<string>(maxLength: 50, nullable: false), unitPrice = table.Column<double>(), remark = table.Column<string>(maxLength: 100, nullable: true), unitId = table.Column<string>(maxLength: 50, nullable: false), userId = table.Column<string>(maxLength: 50, nullable: false), yearMonth = table.Column<string>(maxLength: 50, nullable: false) };
            }, constraints: (table) => {
                table.PrimaryKey("PK_FeeOrderDetail", x => x.id);
            });
            migrationBuilder.CreateTable(name: "FeeOrderMonthly", columns: (table) => {
                return new { id = table.Column<string>(nullable: false, maxLength: 50), discount = table.Column<double>(), money = table.Column<double>(), createTime = table.Column<long>(), feeOrderId = table.Column<string>(maxLength: 50, nullable: false), studentId = table.Column<string>(maxLength: 50, nullable: false), month = table.Column<int>(), year = table.Column<int>(), termId = table.Column<string>(maxLength: 50, nullable: false), paidMoney = table.Column<double>(), type = table.Column<string>(maxLength: 50, nullable: false), unitId = table.Column<string>(maxLength: 50, nullable: false), state = table.Column<int>() };
            }, constraints: (table) => {
                table.PrimaryKey("PK_FeeOrderMonthly", x => x.id);
            });
            migrationBuilder.CreateTable(name: "FeeScale", columns: (table) => {
                return new { id = table.Column<string>(nullable: false, maxLength: 50), code = table.Column<string>(maxLength: 50, nullable: true), gradeId = table.Column<string>(maxLength: 50, nullable: false), name = table.Column<string>(maxLength: 50, nullable: false), price = table.Column<double>(), remark = table.Column<string>(maxLength: 500, nullable: true), sort = table.Column<int>(), unitId = table.Column<string>(maxLength: 50, nullable: false) };
            }, constraints: (table) => {
                table.PrimaryKey("PK_FeeScale", x => x.id);
            });
            migrationBuilder.CreateTable(name: "Grade", columns: (table) => {
                return new { id = table.Column<string>(nullable: false, maxLength: 50), code = table.Column<string>(maxLength: 50, nullable: true), createTime = table.Column<long>(), createUser = table.Column<string>(maxLength: 50, nullable: true), remark = table.Column<string>(maxLength: 50, nullable: true), name = table.Column<string>(maxLength: 50, nullable: false), unitId = table.Column<string>(maxLength: 50, nullable: false) };
            }, constraints: (table) => {
                table.PrimaryKey("PK_Grade", x => x.id);
            });
            migrationBuilder.CreateTable(name: "Pay", columns: (table) => {
                return new { id = table.Column<string>(nullable: false, maxLength: 50), amount = table.Column<double>(), createTime = table.Column<long>(), createUser = table.Column<string>(maxLength: 50, nullable: true), feeOrderId = table.Column<string>(maxLength: 50, nullable: true), studentId = table.Column<string>(maxLength: 50, nullable: false), discount = table.Column<double>(), payAccount = table.Column<string>(maxLength: 50, nullable: true), payMethod = table.Column<string>(maxLength: 50, nullable: true), payNo = table.Column<string>(maxLength: 50, nullable: true), payTime = table.Column<long>(), state = table.Column<int>(), remark = table.Column<string>(maxLength: 500, nullable: true), termId = table.Column<string>(maxLength: 50, nullable: false), updateTime = table.Column<long>(), unitId = table.Column<string>(maxLength: 50, nullable: false) };
            }, constraints: (table) => {
                table.PrimaryKey("PK_Pay", x => x.id);
            });
            migrationBuilder.CreateTable(name: "Refund", columns: (table) => {
                return new { id = table.Column<string>(nullable: false, maxLength: 50), amount = table.Column<double>(), discount = table.Column<double>(), createTime = table.Column<long>(), createUser = table.Column<string>(maxLength: 50, nullable: true), feeOrderId = table.Column<string>(maxLength: 50, nullable: true), payId = table.Column<string>(maxLength: 50, nullable: true), studentId = table.Column<string>(maxLength: 50, nullable: false), remark = table.Column<string>(maxLength: 500, nullable: true), state = table.Column<int>(nullable: false), termId = table.Column<string>(maxLength: 50, nullable: false), refundTime = table.Column<long>(), refundNo = table.Column<string>(maxLength: 50, nullable: true), unitId = table.Column<string>(maxLength: 50, nullable: false) };
            }, constraints: (table) => {
                table.PrimaryKey("PK_Refund", x => x.id);
            });
            migrationBuilder.CreateTable(name: "RetainerFee", columns: (table) => {
                return new { id = table.Column<string>(nullable: false, maxLength: 50), amount = table.Column<double>(), balance = table.Column<double>(), createTime = table.Column<long>(), type = table.Column<int>(), studentId = table.Column<string>(maxLength: 50, nullable: false), createUser = table.Column<string>(maxLength: 50, nullable: true), payTime = table.Column<long>(), payNo = table.Column<string>(maxLength: 50, nullable: true), remark = table.Column<string>(maxLength: 500, nullable: true), termId = table.Column<string>(maxLength: 50, nullable: false), state = table.Column<int>(), updateTime = table.Column<long>(), unitId = table.Column<string>(maxLength: 50, nullable: false) };
            }, constraints: (table) => {
                table.PrimaryKey("PK_RetainerFee", x => x.id);
            });
            migrationBuilder.CreateTable(name: "Staff", columns: (table) => {
                return new { id = table.Column<string>(nullable: false, maxLength: 50), avatar = table.Column<string>(maxLength: 150, nullable: true), gender = table.Column<int>(nullable: false), account = table.Column<string>(nullable: false, maxLength: 50), name = table.Column<string>(maxLength: 50, nullable: false), mobile = table.Column<string>(maxLength: 50, nullable: true), state = table.Column<int>(nullable: false), role = table.Column<string>(maxLength: 50, nullable: true), unitId = table.Column<string>(maxLength: 50, nullable: false) };
            }, constraints: (table) => {
                table.PrimaryKey("PK_Staff", x => x.id);
            });
            migrationBuilder.CreateTable(name: "Student", columns: (table) => {
                return new { id = table.Column<string>(nullable: false, maxLength: 50), avatar = table.Column<string>(maxLength: 150, nullable: true), gender = table.Column<int>(nullable: false), boarding = table.Column<int>(nullable: false), bus = table.Column<int>(nullable: false), classesId = table.Column<string>(maxLength: 50, nullable: true), lunch = table.Column<int>(nullable: false), nursery = table.Column<int>(nullable: false), birthday = table.Column<string>(maxLength: 20, nullable: true), state = table.Column<int>(nullable: false), code = table.Column<string>(maxLength: 20, nullable: false), name = table.Column<string>(maxLength: 50, nullable: false), entranceDate = table.Column<string>(maxLength: 20, nullable: true), leaveDate = table.Column<string>(maxLength: 20, nullable: true), gradeId = table.Column<string>(maxLength: 50, nullable: true), fatherPhone = table.Column<string>(maxLength: 30, nullable: true), motherPhone = table.Column<string>(maxLength: 30, nullable: true), remark = table.Column<string>(maxLength: 1000, nullable: true), sort = table.Column<int>(nullable: false), type = table.Column<int>(nullable: false), termId = table.Column<string>(maxLength: 50, nullable: true), idCard = table.Column<string>(maxLength: 20, nullable: true), phone = table.Column<string>(maxLength: 20, nullable: true), unitId = table.Column<string>(maxLength: 50, nullable: false) };
            }, constraints: (table) => {
                table.PrimaryKey("PK_Student", x => x.id);
            });
            migrationBuilder.CreateTable(name: "Term", columns: (table) => {
                return new { id = table.Column<string>(nullable: false, maxLength: 50), createTime = table.Column<long>(), remark = table.Column<string>(maxLength: 1000, nullable: true), startDate = table.Column<int>(nullable: false), endDate = table.Column<int>(nullable: false), name = table.Column<string>(maxLength: 50, nullable: false), sort = table.Column<int>(nullable: false) };
            }, constraints: (table) => {
                table.PrimaryKey("PK_Term", x => x.id);
            });
            migrationBuilder.CreateTable(name: "Token", columns: (table) => {
                return new { key = table.Column<string>(nullable: false, maxLength: 50), expireIn = table.Column<int>(), token = table.Column<string>(maxLength: 1000, nullable: true), expireTime = table.Column<long>(), unitId = table.Column<string>(maxLength: 50, nullable: true) };
            }, constraints: (table) => {
                table.PrimaryKey("PK_Token", x => x.key);
            });
    }

    }
}
